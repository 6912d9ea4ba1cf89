/*
 * Base record for sqlite-net tables, inherited by CCICards, CCIParms and CCISystems. It supplies a
 * NOCASE string primary key, an _ItemId column, five state flags, a memory-only NativeGetImage and
 * seventy custom slots (ten bools, twenty strings, ten decimals, ten ints, ten dates and ten byte
 * arrays). Each setter stores its value and then calls OnPropertyChanged. That method raises
 * PropertyChanged with the property's name and, when a handler is attached, sets the protected
 * bBindingComplete flag. Only NativeGetImage is tagged Ignore, so every other property here is
 * mapped as a local column, whatever marker attributes it carries. Setters never compare old and
 * new values, so assigning the same value notifies again.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;
using SQLite;

namespace ZenlaTix
{
    /// <summary>
    /// Implements INotifyPropertyChanged for the members declared here only; derived classes add
    /// their columns as auto-properties, which never call OnPropertyChanged, so edits to those
    /// raise no event.
    /// </summary>
    public class BaseData : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for _ItemId, declared above RowPointer; field order does not affect the
        /// table, since sqlite-net maps columns from the public properties.
        /// </summary>
        private string _itemid;
        /// <summary>
        /// Primary key with NOCASE collation, so SQLite treats keys that differ only in ASCII
        /// letter case, such as "ab" and "AB", as the same key. No AutoIncrement is declared, so
        /// the value must be set before a row is inserted.
        /// </summary>
        [PrimaryKey, Collation("NOCASE")]
        public string RowPointer
        {
            get { return _rowpointer; }
            // Changing the key on an object already stored does not move its row: sqlite-net
            // updates by primary key, so a later Update targets the row that has the new key, not
            // the old one.
            set { _rowpointer = value; OnPropertyChanged(nameof(RowPointer)); }
        }
        private string _rowpointer;
        /// <summary>
        /// Has neither Ignore nor SyncIgnore, so it is an ordinary column, and the leading
        /// underscore is part of the column name as well.
        /// </summary>
        public string _ItemId
        {
            get { return _itemid; }
            set { _itemid = value; OnPropertyChanged(nameof(_ItemId)); }
        }

        /// <summary>
        /// Raised from OnPropertyChanged by every setter in this class; attaching a handler is also
        /// what allows bBindingComplete to become true.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The five flags that follow (IsUpdated, ToRemove, RemovePostUpload, IsPending, ToInsert)
        /// carry SyncIgnore but not Ignore, so sqlite-net still stores each of them as a local
        /// column; their setters notify like the others.
        /// </summary>
        private bool _IsUpdated;
        [SyncIgnore]
        public bool IsUpdated { get { return _IsUpdated; } set { _IsUpdated = value; OnPropertyChanged(nameof(IsUpdated)); } }

        private bool _toRemove;
        [SyncIgnore]
        public bool ToRemove { get { return _toRemove; } set { _toRemove = value; OnPropertyChanged(nameof(ToRemove)); } }
        
        private bool _removePostUpload;
        [SyncIgnore]
        public bool RemovePostUpload { get { return _removePostUpload; } set { _removePostUpload = value; OnPropertyChanged(nameof(RemovePostUpload)); } }

        private bool _isPending;
        [SyncIgnore]
        public bool IsPending { get { return _isPending; } set { _isPending = value; OnPropertyChanged(nameof(IsPending)); } }

        private bool _toInsert;
        [SyncIgnore]
        public bool ToInsert { get { return _toInsert; } set { _toInsert = value; OnPropertyChanged(nameof(ToInsert)); } }

        /// <summary>
        /// Becomes true the first time a setter runs while PropertyChanged has a handler. Nothing
        /// in this class sets it back to false, so once true it stays true unless a derived class
        /// clears it.
        /// </summary>
        protected bool bBindingComplete;

        /// <summary>
        /// Backing field for the only property tagged Ignore: its value is never written to or read
        /// from the SQLite table, so it lives only in memory, yet its setter still raises
        /// PropertyChanged.
        /// </summary>
        private string _nativeGetImage;
        [Ignore]
        [SyncIgnore]
        public string NativeGetImage
        {
            get { return _nativeGetImage; }
            set { _nativeGetImage = value; OnPropertyChanged(nameof(NativeGetImage)); }
        }

        /// <summary>
        /// First of ten bool custom slots; being non-nullable they start as false on a new object,
        /// whereas the decimal, int and date slots further down start as null.
        /// </summary>
        private bool _customBool1;
        /// <summary>
        /// Custom and SyncIgnore are marker attributes with no members; reflection can pick these
        /// slots out by the Custom tag, while the table mapping still treats them as normal
        /// columns.
        /// </summary>
        [SyncIgnore]
        [Custom]
        public bool CustomBool1
        {
            get { return _customBool1; }
            // Notifies even when the value is unchanged, so a two-way binding writing back the
            // same value still raises PropertyChanged and can set bBindingComplete.
            set { _customBool1 = value; OnPropertyChanged(nameof(CustomBool1)); }
        }

        private bool _customBool2;
        [SyncIgnore]
        [Custom]
        public bool CustomBool2
        {
            get { return _customBool2; }
            set { _customBool2 = value; OnPropertyChanged(nameof(CustomBool2)); }
        }

        private bool _customBool3;
        [SyncIgnore]
        [Custom]
        public bool CustomBool3
        {
            get { return _customBool3; }
            set { _customBool3 = value; OnPropertyChanged(nameof(CustomBool3)); }
        }

        private bool _customBool4;
        [SyncIgnore]
        [Custom]
        public bool CustomBool4
        {
            get { return _customBool4; }
            set { _customBool4 = value; OnPropertyChanged(nameof(CustomBool4)); }
        }

        private bool _customBool5;
        [SyncIgnore]
        [Custom]
        public bool CustomBool5
        {
            get { return _customBool5; }
            set { _customBool5 = value; OnPropertyChanged(nameof(CustomBool5)); }
        }

        private bool _customBool6;
        [SyncIgnore]
        [Custom]
        public bool CustomBool6
        {
            get { return _customBool6; }
            set { _customBool6 = value; OnPropertyChanged(nameof(CustomBool6)); }
        }

        private bool _customBool7;
        [SyncIgnore]
        [Custom]
        public bool CustomBool7
        {
            get { return _customBool7; }
            set { _customBool7 = value; OnPropertyChanged(nameof(CustomBool7)); }
        }
        private bool _customBool8;
        [SyncIgnore]
        [Custom]
        public bool CustomBool8
        {
            get { return _customBool8; }
            set { _customBool8 = value; OnPropertyChanged(nameof(CustomBool8)); }
        }

        private bool _customBool9;
        [SyncIgnore]
        [Custom]
        public bool CustomBool9
        {
            get { return _customBool9; }
            set { _customBool9 = value; OnPropertyChanged(nameof(CustomBool9)); }
        }
        private bool _customBool10;
        [SyncIgnore]
        [Custom]
        public bool CustomBool10
        {
            get { return _customBool10; }
            set { _customBool10 = value; OnPropertyChanged(nameof(CustomBool10)); }
        }

        /// <summary>
        /// First of twenty string custom slots, twice as many as each other type; a new object
        /// holds null, and assigning null is accepted and still notifies.
        /// </summary>
        private string _customString1;
        [SyncIgnore]
        [Custom]
        public string CustomString1
        {
            get { return _customString1; }
            // Every custom slot uses the same steps. It needs a private field, both attributes and
            // a setter passing its own name, or listeners will get a name that does not match the
            // property.
            set { _customString1 = value; OnPropertyChanged(nameof(CustomString1)); }
        }


        private string _customString2;
        [SyncIgnore]
        [Custom]
        public string CustomString2
        {
            get { return _customString2; }
            set { _customString2 = value; OnPropertyChanged(nameof(CustomString2)); }
        }
        private string _customString3;
        [SyncIgnore]
        [Custom]
        public string CustomString3
        {
            get { return _customString3; }
            // Passes the name as a literal instead of nameof, so a rename of this property must
            // also change this string by hand, or listeners will be told about a name that no
            // longer exists.
            set { _customString3 = value; OnPropertyChanged("CustomString3"); }
        }
        private string _customString4;
        [SyncIgnore]
        [Custom]
        public string CustomString4
        {
            get { return _customString4; }
            set { _customString4 = value; OnPropertyChanged(nameof(CustomString4)); }
        }
        private string _customString5;
        [SyncIgnore]
        [Custom]
        public string CustomString5
        {
            get { return _customString5; }
            set { _customString5 = value; OnPropertyChanged(nameof(CustomString5)); }
        }
        private string _customString6;
        [SyncIgnore]
        [Custom]
        public string CustomString6
        {
            get { return _customString6; }
            set { _customString6 = value; OnPropertyChanged(nameof(CustomString6)); }
        }
        private string _customString7;
        [SyncIgnore]
        [Custom]
        public string CustomString7
        {
            get { return _customString7; }
            set { _customString7 = value; OnPropertyChanged(nameof(CustomString7)); }
        }
        private string _customString8;
        [SyncIgnore]
        [Custom]
        public string CustomString8
        {
            get { return _customString8; }
            set { _customString8 = value; OnPropertyChanged(nameof(CustomString8)); }
        }
        private string _customString9;
        [SyncIgnore]
        [Custom]
        public string CustomString9
        {
            get { return _customString9; }
            set { _customString9 = value; OnPropertyChanged(nameof(CustomString9)); }
        }
        private string _customString10;
        [SyncIgnore]
        [Custom]
        public string CustomString10
        {
            get { return _customString10; }
            set { _customString10 = value; OnPropertyChanged(nameof(CustomString10)); }
        }
        private string _customString11;
        [SyncIgnore]
        [Custom]
        public string CustomString11
        {
            get { return _customString11; }
            set { _customString11 = value; OnPropertyChanged(nameof(CustomString11)); }
        }
        private string _customString12;
        [SyncIgnore]
        [Custom]
        public string CustomString12
        {
            get { return _customString12; }
            set { _customString12 = value; OnPropertyChanged(nameof(CustomString12)); }
        }
        private string _customString13;
        [SyncIgnore]
        [Custom]
        public string CustomString13
        {
            get { return _customString13; }
            set { _customString13 = value; OnPropertyChanged(nameof(CustomString13)); }
        }
        private string _customString14;
        [SyncIgnore]
        [Custom]
        public string CustomString14
        {
            get { return _customString14; }
            set { _customString14 = value; OnPropertyChanged(nameof(CustomString14)); }
        }
        private string _customString15;
        [SyncIgnore]
        [Custom]
        public string CustomString15
        {
            get { return _customString15; }
            set { _customString15 = value; OnPropertyChanged(nameof(CustomString15)); }
        }
        private string _customString16;
        [SyncIgnore]
        [Custom]
        public string CustomString16
        {
            get { return _customString16; }
            set { _customString16 = value; OnPropertyChanged(nameof(CustomString16)); }
        }
        private string _customString17;
        [SyncIgnore]
        [Custom]
        public string CustomString17
        {
            get { return _customString17; }
            set { _customString17 = value; OnPropertyChanged(nameof(CustomString17)); }
        }
        private string _customString18;
        [SyncIgnore]
        [Custom]
        public string CustomString18
        {
            get { return _customString18; }
            set { _customString18 = value; OnPropertyChanged(nameof(CustomString18)); }
        }
        private string _customString19;
        [SyncIgnore]
        [Custom]
        public string CustomString19
        {
            get { return _customString19; }
            set { _customString19 = value; OnPropertyChanged(nameof(CustomString19)); }
        }
        private string _customString20;
        [SyncIgnore]
        [Custom]
        public string CustomString20
        {
            get { return _customString20; }
            set { _customString20 = value; OnPropertyChanged(nameof(CustomString20)); }
        }

        /// <summary>
        /// First of ten nullable decimal slots; null means no value and stays distinct from 0m.
        /// </summary>
        private decimal? _customDecimal1;
        [SyncIgnore]
        [Custom]
        public decimal? CustomDecimal1
        {
            get { return _customDecimal1; }
            // Assigning a plain decimal converts to decimal? implicitly; assigning null clears the
            // slot and still raises PropertyChanged.
            set { _customDecimal1 = value; OnPropertyChanged(nameof(CustomDecimal1)); }
        }
        private decimal? _customDecimal2;
        [SyncIgnore]
        [Custom]
        public decimal? CustomDecimal2
        {
            get { return _customDecimal2; }
            set { _customDecimal2 = value; OnPropertyChanged(nameof(CustomDecimal2)); }
        }
        private decimal? _customDecimal3;
        [SyncIgnore]
        [Custom]
        public decimal? CustomDecimal3
        {
            get { return _customDecimal3; }
            set { _customDecimal3 = value; OnPropertyChanged(nameof(CustomDecimal3)); }
        }
        private decimal? _customDecimal4;
        [SyncIgnore]
        [Custom]
        public decimal? CustomDecimal4
        {
            get { return _customDecimal4; }
            set { _customDecimal4 = value; OnPropertyChanged(nameof(CustomDecimal4)); }
        }
        private decimal? _customDecimal5;
        [SyncIgnore]
        [Custom]
        public decimal? CustomDecimal5
        {
            get { return _customDecimal5; }
            set { _customDecimal5 = value; OnPropertyChanged(nameof(CustomDecimal5)); }
        }
        private decimal? _customDecimal6;
        [SyncIgnore]
        [Custom]
        public decimal? CustomDecimal6
        {
            get { return _customDecimal6; }
            set { _customDecimal6 = value; OnPropertyChanged(nameof(CustomDecimal6)); }
        }
        private decimal? _customDecimal7;
        [SyncIgnore]
        [Custom]
        public decimal? CustomDecimal7
        {
            get { return _customDecimal7; }
            set { _customDecimal7 = value; OnPropertyChanged(nameof(CustomDecimal7)); }
        }
        private decimal? _customDecimal8;
        [SyncIgnore]
        [Custom]
        public decimal? CustomDecimal8
        {
            get { return _customDecimal8; }
            set { _customDecimal8 = value; OnPropertyChanged(nameof(CustomDecimal8)); }
        }
        private decimal? _customDecimal9;
        [SyncIgnore]
        [Custom]
        public decimal? CustomDecimal9
        {
            get { return _customDecimal9; }
            set { _customDecimal9 = value; OnPropertyChanged(nameof(CustomDecimal9)); }
        }
        private decimal? _customDecimal10;
        [SyncIgnore]
        [Custom]
        public decimal? CustomDecimal10
        {
            get { return _customDecimal10; }
            set { _customDecimal10 = value; OnPropertyChanged(nameof(CustomDecimal10)); }
        }
        /// <summary>
        /// First of ten nullable int slots; null and 0 are different states, and reading .Value
        /// while the slot is null throws InvalidOperationException, so check HasValue first.
        /// </summary>
        private int? _customInt1;
        [SyncIgnore]
        [Custom]
        public int? CustomInt1
        {
            get { return _customInt1; }
            set { _customInt1 = value; OnPropertyChanged(nameof(CustomInt1)); }
        }
        private int? _customInt2;
        [SyncIgnore]
        [Custom]
        public int? CustomInt2
        {
            get { return _customInt2; }
            set { _customInt2 = value; OnPropertyChanged(nameof(CustomInt2)); }
        }
        private int? _customInt3;
        [SyncIgnore]
        [Custom]
        public int? CustomInt3
        {
            get { return _customInt3; }
            set { _customInt3 = value; OnPropertyChanged(nameof(CustomInt3)); }
        }
        private int? _customInt4;
        [SyncIgnore]
        [Custom]
        public int? CustomInt4
        {
            get { return _customInt4; }
            set { _customInt4 = value; OnPropertyChanged(nameof(CustomInt4)); }
        }
        private int? _customInt5;
        [SyncIgnore]
        [Custom]
        public int? CustomInt5
        {
            get { return _customInt5; }
            set { _customInt5 = value; OnPropertyChanged(nameof(CustomInt5)); }
        }
        private int? _customInt6;
        [SyncIgnore]
        [Custom]
        public int? CustomInt6
        {
            get { return _customInt6; }
            set { _customInt6 = value; OnPropertyChanged(nameof(CustomInt6)); }
        }
        private int? _customInt7;
        [SyncIgnore]
        [Custom]
        public int? CustomInt7
        {
            get { return _customInt7; }
            set { _customInt7 = value; OnPropertyChanged(nameof(CustomInt7)); }
        }
        private int? _customInt8;
        [SyncIgnore]
        [Custom]
        public int? CustomInt8
        {
            get { return _customInt8; }
            set { _customInt8 = value; OnPropertyChanged(nameof(CustomInt8)); }
        }
        private int? _customInt9;
        [SyncIgnore]
        [Custom]
        public int? CustomInt9
        {
            get { return _customInt9; }
            set { _customInt9 = value; OnPropertyChanged(nameof(CustomInt9)); }
        }
        private int? _customInt10;
        [SyncIgnore]
        [Custom]
        public int? CustomInt10
        {
            get { return _customInt10; }
            set { _customInt10 = value; OnPropertyChanged(nameof(CustomInt10)); }
        }
        /// <summary>
        /// First of ten nullable DateTime slots; the setter keeps the value with whatever
        /// DateTimeKind it carries, and no conversion to UTC or local time happens here.
        /// </summary>
        private DateTime? _customDate1;
        [SyncIgnore]
        [Custom]
        public DateTime? CustomDate1
        {
            get { return _customDate1; }
            set { _customDate1 = value; OnPropertyChanged(nameof(CustomDate1)); }
        }
        private DateTime? _customDate2;
        [SyncIgnore]
        [Custom]
        public DateTime? CustomDate2
        {
            get { return _customDate2; }
            set { _customDate2 = value; OnPropertyChanged(nameof(CustomDate2)); }
        }
        private DateTime? _customDate3;
        [SyncIgnore]
        [Custom]
        public DateTime? CustomDate3
        {
            get { return _customDate3; }
            set { _customDate3 = value; OnPropertyChanged(nameof(CustomDate3)); }
        }
        private DateTime? _customDate4;
        [SyncIgnore]
        [Custom]
        public DateTime? CustomDate4
        {
            get { return _customDate4; }
            set { _customDate4 = value; OnPropertyChanged(nameof(CustomDate4)); }
        }
        private DateTime? _customDate5;
        [SyncIgnore]
        [Custom]
        public DateTime? CustomDate5
        {
            get { return _customDate5; }
            set { _customDate5 = value; OnPropertyChanged(nameof(CustomDate5)); }
        }
        private DateTime? _customDate6;
        [SyncIgnore]
        [Custom]
        public DateTime? CustomDate6
        {
            get { return _customDate6; }
            set { _customDate6 = value; OnPropertyChanged(nameof(CustomDate6)); }
        }
        private DateTime? _customDate7;
        [SyncIgnore]
        [Custom]
        public DateTime? CustomDate7
        {
            get { return _customDate7; }
            set { _customDate7 = value; OnPropertyChanged(nameof(CustomDate7)); }
        }
        private DateTime? _customDate8;
        [SyncIgnore]
        [Custom]
        public DateTime? CustomDate8
        {
            get { return _customDate8; }
            set { _customDate8 = value; OnPropertyChanged(nameof(CustomDate8)); }
        }
        private DateTime? _customDate9;
        [SyncIgnore]
        [Custom]
        public DateTime? CustomDate9
        {
            get { return _customDate9; }
            set { _customDate9 = value; OnPropertyChanged(nameof(CustomDate9)); }
        }
        private DateTime? _customDate10;
        [SyncIgnore]
        [Custom]
        public DateTime? CustomDate10
        {
            get { return _customDate10; }
            set { _customDate10 = value; OnPropertyChanged(nameof(CustomDate10)); }
        }
        /// <summary>
        /// First of ten byte-array slots; the setter keeps the caller's array reference, not a
        /// copy, so later edits to that array's contents change this property without raising
        /// PropertyChanged.
        /// </summary>
        private byte[] _customImage1;
        [SyncIgnore]
        [Custom]
        public byte[] CustomImage1
        {
            get { return _customImage1; }
            set { _customImage1 = value; OnPropertyChanged(nameof(CustomImage1)); }
        }
        private byte[] _customImage2;
        [SyncIgnore]
        [Custom]
        public byte[] CustomImage2
        {
            get { return _customImage2; }
            set { _customImage2 = value; OnPropertyChanged(nameof(CustomImage2)); }
        }
        private byte[] _customImage3;
        [SyncIgnore]
        [Custom]
        public byte[] CustomImage3
        {
            get { return _customImage3; }
            set { _customImage3 = value; OnPropertyChanged(nameof(CustomImage3)); }
        }
        private byte[] _customImage4;
        [SyncIgnore]
        [Custom]
        public byte[] CustomImage4
        {
            get { return _customImage4; }
            set { _customImage4 = value; OnPropertyChanged(nameof(CustomImage4)); }
        }
        private byte[] _customImage5;
        [SyncIgnore]
        [Custom]
        public byte[] CustomImage5
        {
            get { return _customImage5; }
            set { _customImage5 = value; OnPropertyChanged(nameof(CustomImage5)); }
        }
        private byte[] _customImage6;
        [SyncIgnore]
        [Custom]
        public byte[] CustomImage6
        {
            get { return _customImage6; }
            set { _customImage6 = value; OnPropertyChanged(nameof(CustomImage6)); }
        }
        private byte[] _customImage7;
        [SyncIgnore]
        [Custom]
        public byte[] CustomImage7
        {
            get { return _customImage7; }
            set { _customImage7 = value; OnPropertyChanged(nameof(CustomImage7)); }
        }
        private byte[] _customImage8;
        [SyncIgnore]
        [Custom]
        public byte[] CustomImage8
        {
            get { return _customImage8; }
            set { _customImage8 = value; OnPropertyChanged(nameof(CustomImage8)); }
        }
        private byte[] _customImage9;
        [SyncIgnore]
        [Custom]
        public byte[] CustomImage9
        {
            get { return _customImage9; }
            set { _customImage9 = value; OnPropertyChanged(nameof(CustomImage9)); }
        }
        private byte[] _customImage10;
        [SyncIgnore]
        [Custom]
        public byte[] CustomImage10
        {
            get { return _customImage10; }
            // The event args carry only the property name, so a listener must read the property to
            // get the new array.
            set { _customImage10 = value; OnPropertyChanged(nameof(CustomImage10)); }
        }
        /// <summary>
        /// Shared notifier called by every setter with the name of the property just changed; it
        /// raises the event first and then records that a handler was present.
        /// </summary>
        protected void OnPropertyChanged(string v)
        {
            // The null-conditional call skips the invoke when no handler is attached, so setting a
            // property on an unobserved object is only a field store.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(v));
            // The handler list is read again after the invoke; a handler that removes itself
            // during the call can leave it null here, and then bBindingComplete is not set for
            // this change.
            if (PropertyChanged != null)
            {
                // Set only after the handlers have run, so a handler reading bBindingComplete
                // during the first notification still sees false.
                bBindingComplete = true;
            }
        }


    }
}
