/*
 * SQLite-mapped note record linking a note to an object row by table name and row pointer, with
 * every setter storing its field and raising OnPropertyChanged. The token properties encode the
 * kind of note: setting a non-null specific or system token also sets DerType. DerSystem,
 * DerReusable and Enable are computed from the system and user tokens on each read. The integer
 * mapping properties expose those tokens to JSON under the DerSystem and DerReusable names, while
 * the boolean forms are serialized under the renamed Old keys.
 */
using System;
using System.Linq;
using SQLite;
using Newtonsoft.Json;

namespace ZenlaTix
{
    [Table("SLObjectNotes")]        
    public class SLObjectNotes: BaseData, IComparable<SLObjectNotes>
    {
        private string _ubTableName;
        /// <summary>
        /// NOCASE collation makes SQLite equality and ordering on this column ignore ASCII letter
        /// case, so a lookup by table name matches whatever the case.
        /// </summary>
        [Collation("NOCASE")]
        public string UBTableName
        {
            get { return _ubTableName; }
            set 
            {
                _ubTableName = value;
                OnPropertyChanged("UBTableName");
            }
        }
        private string _nhObjectName;
        [Collation("NOCASE")]
        public string NhObjectName
        {
            get { return _nhObjectName; }
            set
            {
                _nhObjectName = value;
                OnPropertyChanged("NhObjectName");
            }
        }

        private string _derType;
        public string DerType
        {
            get { return _derType; }
            set
            {
                _derType = value;
                OnPropertyChanged("DerType");
            }
        }
        private string _refRowPointer;
        /// <summary>
        /// Same NOCASE collation, so matching on the row pointer ignores letter case.
        /// </summary>
        [Collation("NOCASE")]
        public string RefRowPointer
        {
            get { return _refRowPointer; }
            set 
            {
                _refRowPointer = value;
                OnPropertyChanged("RefRowPointer");
            }
        }
        private int? _noteHeaderToken;
        public int? NoteHeaderToken
        {
            get { return _noteHeaderToken; }
            set
            {
                _noteHeaderToken = value;
                OnPropertyChanged("NoteHeaderToken");
            }
        }
        private int? _objectNoteToken;
        public int? ObjectNoteToken
        {
            get { return _objectNoteToken; }
            set 
            {
                _objectNoteToken = value;
                OnPropertyChanged("ObjectNoteToken");
            }
        }
        private int? _specificNoteToken;
        public int? SpecificNoteToken
        {
            get { return _specificNoteToken; }
            set 
            {
                _specificNoteToken = value;
                OnPropertyChanged("SpecificNoteToken");
                // Only a non-null value changes DerType; setting the token back to null leaves the
                // previous DerType in place. Whichever of SpecificNoteToken and SystemNoteToken
                // gets a non-null value last decides DerType.
                if (value != null)
                {
                    DerType = "Specific";
                }
            }
        }
        private int? _systemNoteToken;
        public int? SystemNoteToken
        {
            get { return _systemNoteToken; }
            set 
            {
                _systemNoteToken = value;
                OnPropertyChanged("SystemNoteToken");
                // As with the specific token, assigning null does not reset DerType.
                if (value != null)
                {
                    DerType = "System";
                }
            }
        }
        private int? _userNoteToken;
        public int? UserNoteToken
        {
            get { return _userNoteToken; }
            set 
            {
                _userNoteToken = value;
                OnPropertyChanged("UserNoteToken");
            }
        }
        private string _derDesc;
        public string DerDesc
        {
            get { return _derDesc; }
            set
            {
                _derDesc = value;
                OnPropertyChanged("DerDesc");
            }
    
        }
        private string _derContent;
        public string DerContent
        {
            get { return _derContent; }
            set
            {
                _derContent = value;
                OnPropertyChanged("DerContent");
            }
        }

        // mapping of derSystem as integer type from system note token 
        // for the server update
        [SyncIgnore]
        [JsonProperty(PropertyName = "DerSystem")]
        public int? DerSystemMapping
        {
            get
            {
                // Serialized as DerSystem: the system token itself, or null when no system note is
                // attached.
                return SystemNoteToken;
            }
        }

        private bool _derSystem;
        [SyncIgnore]
        [JsonProperty(PropertyName = "DerSystemOld")]
        public bool DerSystem
        {
            get 
            {
                // Derived on each read: SystemNoteToken 5 gives true, null gives false.
                return (SystemNoteToken != null);
            }
            set
            {
                _derSystem = value;
                OnPropertyChanged("DerSystem");
            }
        }

        // mapping of derReusable as integer type from system note/user note token 
        // for the server update
        [SyncIgnore]
        [JsonProperty(PropertyName = "DerReusable")]
        public int? DerReusableMapping
        {
            get
            {
                // Prefers the system token and falls back to the user token only when the system
                // token is null. E.g. system null and user 7 gives 7; system 3 and user 7 gives 3;
                // both null gives null.
                return SystemNoteToken ?? UserNoteToken;
            }
        }

        private bool _derReusable;
        [SyncIgnore]
        [JsonProperty(PropertyName = "DerReusableOld")]
        public bool DerReusable
        {
            get 
            {
                // True when either token is set, so every system note also counts as reusable.
                return (SystemNoteToken != null) || (UserNoteToken != null); 
            }
            set
            {
                _derReusable = value;
                OnPropertyChanged("DerReusable");
            }
        }

        private bool _nhNoteFlag;
        public bool NhNoteFlag
        {
            get { return _nhNoteFlag; }
            set
            {
                _nhNoteFlag = value;
                OnPropertyChanged("NhNoteFlag");
            }
        }

        [SyncIgnore]
        public bool Enable
        {
            // Editable only when neither a system nor a user token is set; since DerReusable
            // already covers the system case, this equals DerReusable being false.
            get { return !DerSystem && !DerReusable; }
        }

        public int CompareTo(SLObjectNotes other)
        {
            // Sorts by DerDesc with culture-sensitive comparison; a null description sorts first,
            // and other must not be null.
            if (System.String.Compare(this.DerDesc, other.DerDesc) < 0)
            {
                return -1;

            }
            if (System.String.Compare(this.DerDesc, other.DerDesc) == 0)
            {
                return 0;

            }
            return 1;
        }
    }
}
