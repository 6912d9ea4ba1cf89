/*
 * Maps one row of the SLCustomers table: customer number and sequence, name, address lines,
 * contacts, phones, emails, picture bytes, region and currency. Each stored property's setter
 * first writes its backing field and then calls the inherited OnPropertyChanged with the
 * property's own name. No setter checks for an unchanged value. DerCustNumSeq builds a combined
 * key that exists only in memory, and CompareTo orders customers by Name alone.
 */
using System;
using SQLite;

namespace ZenlaTix
{
    [Table("SLCustomers")]
    public class SLCustomers : BaseData, IComparable<SLCustomers>
    {
        public SLCustomers()
        {
        }

        /// <summary>
        /// NOCASE collation lets SQLite match customer numbers regardless of ASCII case. CustNum
        /// and Name are the only collated columns here, so SQL comparisons on every other column
        /// are case-sensitive.
        /// </summary>
        [Collation("NOCASE")]
        public string CustNum
        {
            get { return this._custNum; }
            set
            {
                this._custNum = value;
                this.OnPropertyChanged("CustNum");
            }
        }

        /// <summary>
        /// Together with CustNum, this forms the pair that DerCustNumSeq joins; it defaults to 0.
        /// </summary>
        public int CustSeq
        {
            get { return _custSeq; }
            set
            {
                this._custSeq = value;
                this.OnPropertyChanged("CustSeq");
            }
        }

        /// <summary>
        /// CompareTo sorts on this column using String.Compare, which is case-sensitive in memory
        /// even though SQLite compares the column without case.
        /// </summary>
        [Collation("NOCASE")]
        public string Name
        {
            get { return _name; }
            set
            {
                this._name = value;
                this.OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// The four numbered address lines are independent columns; nothing here joins, trims or
        /// validates them.
        /// </summary>
        public string Addr_1
        {
            get { return _addr_1; }
            set
            {
                this._addr_1 = value;
                this.OnPropertyChanged("Addr_1");
            }
        }

        public string Addr_2
        {
            get { return _addr_2; }
            set
            {
                this._addr_2 = value;
                this.OnPropertyChanged("Addr_2");
            }
        }

        public string Addr_3
        {
            get { return _addr_3; }
            set
            {
                this._addr_3 = value;
                this.OnPropertyChanged("Addr_3");
            }
        }

        public string Addr_4
        {
            get { return _addr_4; }
            set
            {
                this._addr_4 = value;
                this.OnPropertyChanged("Addr_4");
            }
        }

        public string City
        {
            get { return _city; }
            set
            {
                this._city = value;
                this.OnPropertyChanged("City");
            }
        }

        public string State
        {
            get { return _state; }
            set
            {
                this._state = value;
                this.OnPropertyChanged("State");
            }
        }

        public string County
        {
            get { return _county; }
            set
            {
                this._county = value;
                this.OnPropertyChanged("County");
            }
        }

        public string Country
        {
            get { return _country; }
            set
            {
                this._country = value;
                this.OnPropertyChanged("Country");
            }
        }

        public string Zip
        {
            get { return _zip; }
            set
            {
                this._zip = value;
                this.OnPropertyChanged("Zip");
            }
        }

        /// <summary>
        /// Each contact, phone and email is its own column with its own notification name; none is
        /// derived from another.
        /// </summary>
        public string Contact_1
        {
            get { return _contact_1; }
            set
            {
                this._contact_1 = value;
                this.OnPropertyChanged("Contact_1");
            }
        }

        public string Phone_1
        {
            get { return _phone_1; }
            set
            {
                this._phone_1 = value;
                this.OnPropertyChanged("Phone_1");
            }
        }

        public string FaxNum
        {
            get { return _faxNum; }
            set
            {
                this._faxNum = value;
                this.OnPropertyChanged("FaxNum");
            }
        }

        public string ExternalEmailAddr
        {
            get { return this._externalEmailAddr; }
            set
            {
                this._externalEmailAddr = value;
                this.OnPropertyChanged("ExternalEmailAddr");
            }
        }

        public string Contact_2
        {
            get { return _contact_2; }
            set
            {
                this._contact_2 = value;
                this.OnPropertyChanged("Contact_2");
            }
        }

        public string Phone_2
        {
            get { return _phone_2; }
            set
            {
                this._phone_2 = value;
                this.OnPropertyChanged("Phone_2");
            }
        }

        /// <summary>
        /// The notification name is the property name ShipToEmail, not the name of the snake_case
        /// backing field. The same holds for BillToEmail.
        /// </summary>
        public string ShipToEmail
        {
            get { return _ship_to_email; }
            set
            {
                this._ship_to_email = value;
                this.OnPropertyChanged("ShipToEmail");
            }
        }

        public string Contact_3
        {
            get { return _contact_3; }
            set
            {
                this._contact_3 = value;
                this.OnPropertyChanged("Contact_3");
            }
        }

        public string Phone_3
        {
            get { return _phone_3; }
            set
            {
                this._phone_3 = value;
                this.OnPropertyChanged("Phone_3");
            }
        }

        public string BillToEmail
        {
            get { return _bill_to_email; }
            set
            {
                this._bill_to_email = value;
                this.OnPropertyChanged("BillToEmail");
            }
        }
        /// <summary>
        /// Stores the picture as raw bytes. The setter keeps the array reference it is given, so
        /// later edits to that array raise no notification.
        /// </summary>
        public byte[] Picture
        {
            get { return this._picture; }
            set
            {
                this._picture = value;
                this.OnPropertyChanged("Picture");
            }
        }

        public string PartnerId
        {
            get { return _partnerId; }
            set
            {
                _partnerId = value;
                this.OnPropertyChanged("PartnerId");
            }
        }

        /// <summary>
        /// Expression-bodied getters here behave the same as the block getters above.
        /// </summary>
        public string Region
        {
            get => _region;
            set
            {
                _region = value;
                this.OnPropertyChanged("Region");
            }
        }

        public string CurrCode
        {
            get => _currCode;
            set
            {
                _currCode = value;
                this.OnPropertyChanged("CurrCode");
            }
        }

        /// <summary>
        /// Backing fields are declared after the properties that use them; the strings start null,
        /// _custSeq starts 0 and _picture starts null.
        /// </summary>
        string _custNum;
        string _name;
        string _addr_1;
        string _addr_2;
        string _addr_3;
        string _addr_4;
        string _city;
        string _state;
        string _zip;
        string _contact_1;
        string _phone_1;
        string _faxNum;
        string _externalEmailAddr;
        string _partnerId;
        string _region;
        string _country;
        string _currCode;
        string _county;
        string _contact_2;
        string _phone_2;
        string _ship_to_email;
        string _contact_3;
        string _phone_3;
        string _bill_to_email;


        int _custSeq;

        byte[] _picture;

        /// <summary>
        /// Computed on each read and kept out of the table by Ignore. string.Format writes a null
        /// argument as empty, so CustNum "C100" with CustSeq 2 gives "C100~2", and a null CustNum
        /// gives "~2".
        /// </summary>
        [SyncIgnore, Ignore]
        public string DerCustNumSeq
        {
            get { return string.Format("{0}~{1}", this.CustNum, this.CustSeq); }
        }



        /// <summary>
        /// Sorts ascending by Name using String.Compare. Two customers with the same name but
        /// different numbers compare equal, so their relative order is not set. A null Name sorts
        /// before any non-null one.
        /// </summary>
        public int CompareTo(SLCustomers other)
        {
            if (String.Compare(this.Name, other.Name) < 0)
            {
                return -1;
            }
            else if (String.Compare(this.Name, other.Name) == 0)
            {
                return 0;
            }
            else return 1;
        }
    }
}
