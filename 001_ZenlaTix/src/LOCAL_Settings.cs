/*
 * Holds the app's settings as one row of the LOCAL_Settings table. Each stored value sits behind a
 * property whose setter writes the backing field and then calls the inherited OnPropertyChanged
 * with the property's name. Some setters also raise one of five class events, so listeners can
 * react to filter, persistence or configuration changes; these events always pass a null sender
 * and a fresh EventArgs. Properties marked Ignore stay in memory only, and four of them turn the
 * stored integer codes into enum values on each read. No setter compares the old and new values,
 * so every assignment notifies, even when it repeats the current value.
 */
using ZenlaTix.Interfaces;
using SQLite;
using System;

namespace ZenlaTix
{
    [Table("LOCAL_Settings")]
    public class LOCAL_Settings: BaseData, ILocalBase, IComparable<LOCAL_Settings>
    {
        /// <summary>
        /// Backing fields for the string settings; each starts null until assigned.
        /// </summary>
        string _gPartner;
        string _gUserName;
        string _gConfig;
        string _gServer;
        string _gConfigGroup;
        string _gPwd;
        string _gClockedOnSRO;
        string _gLastTransactionalSync;
        string _gLastUserName;
        string _gBridgePayTerminalType;
        string _gCSIVersion;
        string _gMongooseVersion;
        string _gLanguageID;
        string _gAuthUrl;
        string _gTokenUrl;
        string _gRedirectUrl;
        string _gRevokeUrl;
        /// <summary>
        /// The boolean backing fields start false, except _gAllowDeviceSettings, _gAllowAttachments
        /// and _gAllowImages, whose initializers make them true on every new instance.
        /// </summary>
        bool _gRememberMe;
        bool _gPromptOnUpdate;
        bool _gPromptOnAdd;
        bool _gIncludeSlowMoving;
        bool _gIncludeObsolete;
        bool _gAllowDeviceSettings = true;
        bool _gAutoCreateSRO;
        bool _gAutoAttachDocs;
        bool _gUseION;
        bool _gAllowAttachments = true;
        bool _gAllowImages = true;
        bool _gIncludeImages;
        bool _gIncludeAttachments;

        /// <summary>
        /// Clock-on state is nullable, so null means no value has been set, which is distinct from
        /// 0 or a real time.
        /// </summary>
        DateTime? _gClockedOn;
        int? _gClockedOnLine;
        int? _gClockedOnOper;
        /// <summary>
        /// Integer settings start at 0. The three filter codes and _gHandleAttachmentsInt are
        /// stored as raw numbers and become enums only through the Ignore getters further down.
        /// </summary>
        int _gDaysToSyncHistory;
        int _gCustomerFilterInt;
        int _gSchemaVersion;
        int _gItemFilterInt;
        int _gUnitFilterInt;
        int _gLogDetailLevel;
        int _gLastSyncSeq;
        int _gDisplayType;
        int _gThemeDefault;
        int _gHandleAttachmentsInt;

        /// <summary>
        /// The setter keeps whatever array reference it is given, so changing that array's contents
        /// later raises no notification.
        /// </summary>
        byte[] _gCompanyLogo;

        public LOCAL_Settings()
        {
        }

        /// <summary>
        /// Each filter event is raised by its matching integer setter. ItemFilterChanged also fires
        /// from gIncludeSlowMoving and gIncludeObsolete, so setting several item settings together
        /// sends listeners several events.
        /// </summary>
        public event EventHandler CustomerFilterChanged;
        public event EventHandler ItemFilterChanged;
        public event EventHandler UnitFilterChanged;

        /// <summary>
        /// Raised only from the gDaysToSyncHistory setter, after its field is written and the
        /// property notification is sent.
        /// </summary>
        public event EventHandler PersistChanged;

        /// <summary>
        /// Raised only from the gConfig setter, after the property notification.
        /// </summary>
        public event EventHandler ConfigurationChanged;

        /// <summary>
        /// NOCASE collation makes SQLite compare this column without regard to ASCII case; the same
        /// holds for the other collated string columns that follow.
        /// </summary>
        [Collation("NOCASE")]
        public string gPartner
        {
            get { return _gPartner; }
            set {
                _gPartner = value;
                this.OnPropertyChanged("gPartner");
            }
        }

        [Collation("NOCASE")]
        public string gUserName
        {
            get { return _gUserName; }
            set
            {
                _gUserName = value;
                this.OnPropertyChanged("gUserName");
            }
        }

        [Collation("NOCASE")]
        public string gLastUserName
        {
            get { return _gLastUserName; }
            set
            {
                _gLastUserName = value;
                this.OnPropertyChanged("gLastUserName");
            }
        }

        [Collation("NOCASE")]
        public string gConfig
        {
            get { return _gConfig; }
            set
            {
                // The field is written before either notification goes out, so handlers of
                // OnPropertyChanged and of ConfigurationChanged both read the new value.
                _gConfig = value;
                this.OnPropertyChanged("gConfig");
                // The null-conditional call skips raising the event when nothing is subscribed.
                // Because the sender is null, a handler cannot tell which settings instance
                // changed.
                ConfigurationChanged?.Invoke(null, new EventArgs());
            }
        }

        [Collation("NOCASE")]
        public string gServer
        {
            get { return _gServer; }
            set
            {
                _gServer = value;
                this.OnPropertyChanged("gServer");
            }
        }

        [Collation("NOCASE")]
        public string gConfigGroup
        {
            get { return _gConfigGroup; }
            set
            {
                _gConfigGroup = value;
                this.OnPropertyChanged("gConfigGroup");
            }
        }

        /// <summary>
        /// This string column and the ones after it carry no NOCASE collation, so SQL comparisons
        /// on them use SQLite's default, which is case-sensitive.
        /// </summary>
        public string gLanguageID
        {
            get { return _gLanguageID; }
            set
            {
                _gLanguageID = value;
                this.OnPropertyChanged("gLanguageID");
            }
        }

        /// <summary>
        /// Ignore keeps the password out of the LOCAL_Settings table, so it exists only in this
        /// instance, and an instance read from the table has it null.
        /// </summary>
        [Ignore]
        public string gPwd
        {
            get { return _gPwd; }
            set
            {
                _gPwd = value;
                this.OnPropertyChanged("gPwd");
            }
        }

        public string gCSIVersion
        {
            get { return _gCSIVersion; }
            set
            {
                _gCSIVersion = value;
                this.OnPropertyChanged("gCSIVersion");
            }
        }

        public string gMongooseVersion
        {
            get { return _gMongooseVersion; }
            set
            {
                _gMongooseVersion = value;
                this.OnPropertyChanged("gMongooseVersion");
            }
        }

        public bool gRememberMe
        {
            get { return _gRememberMe; }
            set
            {
                _gRememberMe = value;
                this.OnPropertyChanged("gRememberMe");
            }
        }

        public int gSchemaVersion
        {
            get { return _gSchemaVersion; }
            set
            {
                _gSchemaVersion = value;
                this.OnPropertyChanged("gSchemaVersion");
            }
        }

        public bool gPromptOnAdd
        {
            get { return _gPromptOnAdd; }
            set
            {
                _gPromptOnAdd = value;
                this.OnPropertyChanged("gPromptOnAdd");
            }
        }

        /// <summary>
        /// The flag is stored and notified like the others, but its field starts true.
        /// </summary>
        public bool gAllowDeviceSettings
        {
            get { return _gAllowDeviceSettings; }
            set
            {
                _gAllowDeviceSettings = value;
                this.OnPropertyChanged("gAllowDeviceSettings");
            }
        }

        public bool gAllowAttachments
        {
            get { return _gAllowAttachments; }
            set
            {
                _gAllowAttachments = value;
                this.OnPropertyChanged("gAllowAttachments");
            }
        }

        public bool gAllowImages
        {
            get { return _gAllowImages; }
            set
            {
                _gAllowImages = value;
                this.OnPropertyChanged("gAllowImages");
            }
        }

        public bool gIncludeSlowMoving
        {
            get { return _gIncludeSlowMoving; }
            set
            {
                // Same order as every setter here: write the field, notify, then raise
                // ItemFilterChanged. gIncludeObsolete and gItemFilterInt follow this order too.
                this._gIncludeSlowMoving = value;
                this.OnPropertyChanged("gIncludeSlowMoving");
                ItemFilterChanged?.Invoke(null, new EventArgs());
            }
        }

        public bool gIncludeObsolete
        {
            get { return _gIncludeObsolete; }
            set
            {
                this._gIncludeObsolete = value;
                this.OnPropertyChanged("gIncludeObsolete");
                ItemFilterChanged?.Invoke(null, new EventArgs());
            }
        }

        public bool gPromptOnUpdate
        {
            get { return _gPromptOnUpdate; }
            set
            {
                _gPromptOnUpdate = value;
                this.OnPropertyChanged("gPromptOnUpdate");
            }
        }

        public System.DateTime? gClockedOn
        {
            get { return _gClockedOn; }
            set
            {
                _gClockedOn = value;
                this.OnPropertyChanged("gClockedOn");
            }
        }

        public string gClockedOnSRO
        {
            get { return this._gClockedOnSRO; }
            set
            {
                this._gClockedOnSRO = value;
                this.OnPropertyChanged("gClockedOnSRO");
            }
        }

        public int? gClockedOnLine
        {
            get { return _gClockedOnLine; }
            set
            {
                _gClockedOnLine = value;
                this.OnPropertyChanged("gClockedOnLine");
            }
        }

        public int? gClockedOnOper
        {
            get { return _gClockedOnOper; }
            set
            {
                _gClockedOnOper = value;
                this.OnPropertyChanged("gClockedOnOper");
            }
        }

        public int gDaysToSyncHistory
        {
            get { return _gDaysToSyncHistory; }
            set
            {
                // Writing the field before PersistChanged is raised means a listener sees the new
                // day count.
                _gDaysToSyncHistory = value;
                this.OnPropertyChanged("gDaysToSyncHistory");
                PersistChanged?.Invoke(null, new EventArgs());
            }
        }

        public int gDisplayType
        {
            get { return _gDisplayType; }
            set
            {
                _gDisplayType = value;
                this.OnPropertyChanged("gDisplayType");
            }
        }

        public int gThemeDefault
        {
            get { return this._gThemeDefault; }
            set
            {
                _gThemeDefault = value;
                this.OnPropertyChanged("gThemeDefault");
            }
        }

        public int gCustomerFilterInt
        {
            get { return _gCustomerFilterInt; }
            set
            {
                _gCustomerFilterInt = value;
                this.OnPropertyChanged("gCustomerFilterInt");
                // CustomerFilterChanged is raised after the field is written, so a listener that
                // reads gCustomerFilter already gets the parsed new value.
                CustomerFilterChanged?.Invoke(null, new EventArgs());
            }
        }

        public int gItemFilterInt
        {
            get { return _gItemFilterInt; }
            set
            {
                this._gItemFilterInt = value;
                this.OnPropertyChanged("gItemFilterInt");
                // Shares ItemFilterChanged with the two include flags above.
                ItemFilterChanged?.Invoke(null, new EventArgs());
            }
        }

        public int gUnitFilterInt
        {
            get { return _gUnitFilterInt; }
            set
            {
                this._gUnitFilterInt = value;
                this.OnPropertyChanged("gUnitFilterInt");
                // UnitFilterChanged has this setter as its only source.
                UnitFilterChanged?.Invoke(null, new EventArgs());
            }
        }

        public int gLogDetailLevel
        {
            get { return _gLogDetailLevel; }
            set
            {
                _gLogDetailLevel = value;
                this.OnPropertyChanged("gLogDetailLevel");
            }
        }

        public int gLastSyncSeq
        {
            get
            {
                return _gLastSyncSeq;
            }
            set
            {
                _gLastSyncSeq = value;
                this.OnPropertyChanged("gLastSyncSeq");
            }
        }

        public string gLastTransactionalSync
        {
            get { return this._gLastTransactionalSync; }
            set
            {
                this._gLastTransactionalSync = value;
                this.OnPropertyChanged("gLastTransactionalSync");
            }
        }

        public string gBridgePayTerminalType
        {
            get { return this._gBridgePayTerminalType; }
            set
            {
                this._gBridgePayTerminalType = value;
                this.OnPropertyChanged("gBridgePayTerminalType");
            }
        }

        public bool gAutoCreateSRO
        {
            get { return _gAutoCreateSRO; }
            set
            {
                _gAutoCreateSRO = value;
                this.OnPropertyChanged("gAutoCreateSRO");
            }
        }

        public bool gAutoAttachDocs
        {
            get { return _gAutoAttachDocs; }
            set
            {
                _gAutoAttachDocs = value;
                this.OnPropertyChanged("gAutoAttachDocs");
            }
        }

        public bool gUseION
        {
            get { return _gUseION; }
            set
            {
                _gUseION = value;
                this.OnPropertyChanged("gUseION");
            }
        }

        public string gAuthUrl
        {
            get { return _gAuthUrl; }
            set
            {
                _gAuthUrl = value;
                this.OnPropertyChanged("gAuthUrl");
            }
        }

        public string gTokenUrl
        {
            get { return _gTokenUrl; }
            set
            {
                _gTokenUrl = value;
                this.OnPropertyChanged("gTokenUrl");
            }
        }

        public string gRedirectUrl
        {
            get { return _gRedirectUrl; }
            set
            {
                _gRedirectUrl = value;
                this.OnPropertyChanged("gRedirectUrl");
            }
        }

        public string gRevokeUrl
        {
            get { return _gRevokeUrl; }
            set
            {
                _gRevokeUrl = value;
                this.OnPropertyChanged("gRevokeUrl");
            }
        }

        public byte[] gCompanyLogo
        {
            get { return _gCompanyLogo; }
            set
            {
                this._gCompanyLogo = value;
                this.OnPropertyChanged("gCompanyLogo");
            }
        }

        /// <summary>
        /// Raw code read by gHandleAttachments; apart from the property notification, changing it
        /// raises no event.
        /// </summary>
        public int gHandleAttachmentsInt
        {
            get { return _gHandleAttachmentsInt; }
            set
            {
                this._gHandleAttachmentsInt = value;
                this.OnPropertyChanged("gHandleAttachmentsInt");
            }
        }

        public bool gIncludeImages
        {
            get { return _gIncludeImages; }
            set
            {
                _gIncludeImages = value;
                this.OnPropertyChanged("gIncludeImages");
            }
        }

        public bool gIncludeAttachments
        {
            get { return _gIncludeAttachments; }
            set
            {
                _gIncludeAttachments = value;
                this.OnPropertyChanged("gIncludeAttachments");
            }
        }

        /// <summary>
        /// Read-only and not stored. On every read it parses the decimal text of the stored integer
        /// with Enum.Parse. For a numeric string, Enum.Parse returns that numeric value even when
        /// no named member has it, so an unmatched code comes back as an unnamed enum value rather
        /// than an error.
        /// </summary>
        [Ignore]
        public HandleBlobData gHandleAttachments
        {
            get { return (HandleBlobData)Enum.Parse(typeof(HandleBlobData), this._gHandleAttachmentsInt.ToString()); }
        }

        /// <summary>
        /// Read-only view of _gCustomerFilterInt, parsed the same way as gHandleAttachments; set
        /// gCustomerFilterInt to change it and raise CustomerFilterChanged.
        /// </summary>
        [Ignore]
        public CustomerFilter gCustomerFilter
        {
            get { return (CustomerFilter)Enum.Parse(typeof(CustomerFilter), this._gCustomerFilterInt.ToString()); }
        }

        /// <summary>
        /// Same parse over _gItemFilterInt; the default 0 yields whichever ItemFilter value is 0.
        /// </summary>
        [Ignore]
        public ItemFilter gItemFilter
        {
            get { return (ItemFilter)Enum.Parse(typeof(ItemFilter), this._gItemFilterInt.ToString()); }
        }

        /// <summary>
        /// Same parse over _gUnitFilterInt.
        /// </summary>
        [Ignore]
        public UnitFilter gUnitFilter
        {
            get { return (UnitFilter)Enum.Parse(typeof(UnitFilter), this._gUnitFilterInt.ToString()); }
        }

        /// <summary>
        /// The remaining properties are in-memory state that Ignore keeps out of the table. They
        /// are plain auto-properties, so assigning them raises no notification.
        /// </summary>
        [Ignore]
        public FSPartners gPartnerDetail { get; set; }

        [Ignore]
        public string gToken { get; set; }

        [Ignore]
        public bool bIsLoggedIn { get; set; }

        /// <summary>
        /// Stays DateTime.MinValue until assigned.
        /// </summary>
        [Ignore]
        public DateTime LastLocUpdate { get; set; }

        /// <summary>
        /// Treats every pair of instances as equal, so a sort that uses this comparer has no key to
        /// order settings by.
        /// </summary>
        public int CompareTo(LOCAL_Settings other)
        {
            return 0;
        }
    }
}
