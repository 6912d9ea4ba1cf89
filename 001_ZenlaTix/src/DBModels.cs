/*
 * Manages the app's local SQLite databases, plus XAML markup extensions and a base view model for
 * the pages. DataHelper holds one cached sync and one cached async connection. Both are opened
 * through the platform's IDatabaseConnection service with a key derived from the device model and
 * the current DbName, and setting DbName to a different name drops those connections so the next
 * access reopens them. The markup extensions pick platform-specific resource keys and image paths,
 * and look up translated strings from the embedded resources. BaseViewModel subscribes each
 * instance to refresh, UI-update and remap messages, and Cleanup must be called to remove those
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using SQLite;
using System.Threading.Tasks;
using System.Data;

namespace ZenlaTix
{
    // DataHelper, custom helper class
    public class DataHelper
    {
        /// <summary>
        /// The databases are opened with a key, which needs SQLite3 Multiple Ciphers. sqlite-net
        /// installs plain e_sqlite3 when SQLiteConnection is first used, so the cipher provider is
        /// installed after that, before any database is opened.
        /// </summary>
        static DataHelper()
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(SQLiteConnection).TypeHandle);
            SQLitePCL.Batteries_V2.Init();
        }

        static SQLiteAsyncConnection _connectionAsync;
        static SQLiteConnection _connection;

        static string _dbName;
        static string _pwd;

        /// <summary>
        /// Device model with spaces removed, for example "Pixel 4" becomes "Pixel4". It is null
        /// when Model is null, and string.Format then writes it as empty, so the key is built from
        /// "_" plus the name.
        /// </summary>
        static string _prefix = Xamarin.Essentials.DeviceInfo.Model?.Replace(" ", "");

        /// <summary>
        /// Held as one comma-separated string rather than a collection, so any code that needs the
        /// table names must split it on commas.
        /// </summary>
        public static string kTableList = "LOCAL_Log,LOCAL_Conflicts,LOCAL_ModifiedFields,LOCAL_SyncStatus,LOCAL_PendingDeletes,LOCAL_PendingResults,LOCAL_RemapFields,LOCAL_Settings,LOCAL_mgConfigs,LOCAL_FilesToProcess,CCICards,CCIParms,CCISystems,CCITrans,DocumentObjectAndRefViews,DocumentTypes,FSApptStats,FSConfigs,FSIncidents,FSIncReasons,FSInspectTypes,FSMeasTypeResps,FSMiscCodes,FSOperCodes,FSParms,FSPartnerAreas,FSPartnerLocs,FSPartners,FSPayTypes,FSPriorCodes,FSReasons,FSReasonSpecs,FSResolutions,FSResolutionSpecs,FSSchedules,FSSignatures,FSSROInspects,FSSROLabors,FSSROLines,FSSROMatls,FSSROMiscs,FSSROOpers,FSSROReasons,FSSROs,FSSROSerials,FSStatCodes,FSUnits,FSUnitStatCodes,FSWorkCodes,SLCustomers,SLInvparms,SLItemLocs,SLItems,SLItemWhses,SLLotLocs,SLObjectNotes,SLReasons,SLSites,SLUMs,SLWhses,SLMobileDeviceFields,LocalCustomRecords,SLMobileDeviceIDOs,SLMobileDeviceChildIDOs,SLMobileDeviceIDOLinks,MobileTmpDeviceDatas";

        /// <summary>
        /// Opened on first use once DbName is non-empty, and reopened if its path ends in "/.db3".
        /// While DbName is null or empty it returns whatever connection is already cached, which
        /// may be null.
        /// </summary>
        public static SQLiteAsyncConnection connectionAsync
        {
            get
            {
                if (!string.IsNullOrEmpty(DbName))
                {
                    // a path ending in '/.db3' indicates that the db name wasn't set up when the connection was made.
                    if (_connectionAsync == null || _connectionAsync.DatabasePath.EndsWith("/.db3"))
                    {
                        _connectionAsync = DependencyService.Get<IDatabaseConnection>().DbConnectionAsync(DbName, _pwd);
                    }
                }
                return _connectionAsync;
            }
        }

        /// <summary>
        /// Closes both cached connections and clears them so the next getter call opens new ones.
        /// CloseAsync is started without being awaited, so Reset returns before the async close has
        /// finished.
        /// </summary>
        public static void Reset()
        {
            _connection?.Close();
            _connectionAsync?.CloseAsync();
            _connection = null;
            _connectionAsync = null;
        }

        /// <summary>
        /// Opens a new connection that can create the file each time it is called, and does not
        /// store it in _connection. DbName must be set first so that _pwd matches the name.
        /// </summary>
        public static SQLiteConnection CreateDatabase()
        {
            return DependencyService.Get<IDatabaseConnection>().DbConnectionWithCreate(DbName, _pwd);
        }
        /// <summary>
        /// Opened once and then reused. Unlike connectionAsync it does no path check, so only
        /// DbName's setter or Reset replaces it.
        /// </summary>
        public static SQLiteConnection connection
        {
            get
            {
                if(!string.IsNullOrEmpty(DbName) && _connection == null)
                {

                    _connection = DependencyService.Get<IDatabaseConnection>().DbConnection(DbName, _pwd);
                }
                
                return _connection;
            }
        }

        /// <summary>
        /// Assigning the first name, from null, leaves any cached connection untouched. Changing to
        /// a different name clears the async connection without closing it and disposes the sync
        /// one.
        /// </summary>
        public static string DbName
        {
            get {
                return _dbName;
            }
            set
            {
                // reset the connectionAsync/connection if new db name
                if (_dbName != null && _dbName != value && _connectionAsync != null)
                {
                    _connectionAsync = null;
                }

                if (_dbName != null && _dbName != value && _connection != null)
                {
                    _connection.Dispose();
                    _connection = null ;
                }

                // The key is recomputed on every assignment, even with the same name. For prefix
                // "iPhone12" and name "Main" the hashed input is "iPhone12_Main", and a null name
                // gives "iPhone12_". The same database name therefore gets a different key on a
                // different device model.
                _pwd = CreateHash(string.Format("{0}_{1}", _prefix, value ?? ""));

                _dbName = value;

            }
        }
        /// <summary>
        /// Derives the key with PBKDF2 over HMAC-SHA256, using 10000 iterations and 32 output
        /// bytes. It returns those bytes as Base64, which is always 44 characters.
        /// </summary>
        private static string CreateHash(string somethingToHash)
        {
            byte[] salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            return Convert.ToBase64String(Microsoft.AspNetCore.Cryptography.KeyDerivation.KeyDerivation.Pbkdf2(somethingToHash, salt, Microsoft.AspNetCore.Cryptography.KeyDerivation.KeyDerivationPrf.HMACSHA256,10000,32));
        }
    }


    /// <summary>
    /// Resolves Key through a DefaultResource instance and returns a DynamicResource for the name
    /// found. On UWP it looks up Key + "UWP" instead, so Key "Accent" is read from "AccentUWP".
    /// </summary>
    [ContentPropertyAttribute("Key")]
    public sealed class DynamicResourceCustomExtension : IMarkupExtension
    {
        public string Key { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {

            if (Device.RuntimePlatform == "UWP")
            {
                return new DynamicResource(new DefaultResource()[Key + "UWP"].ToString());
            }
            else
            {
                return new DynamicResource(new DefaultResource()[Key].ToString());
            }
            
        }
    }
    /// <summary>
    /// Gives XAML a typed ImageSource from a file name, and returns null for a null or empty name
    /// so the property stays unset.
    /// </summary>
    [ContentPropertyAttribute("FileName")]
    public class ImageSourceExtension : IMarkupExtension<ImageSource>
    {
        public string FileName { get; set; }

        public ImageSource ProvideValue(IServiceProvider serviceProvider)
        {
            if (FileName == null || string.IsNullOrEmpty(FileName))
            {
                return null;
            }
            {
                return ImageSourceCustom.FromFile(FileName);
            }
        }
        /// <summary>
        /// The non-generic interface method forwards to the typed ProvideValue so both paths give
        /// the same result.
        /// </summary>
        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
        {
            return (this as IMarkupExtension<ImageSource>).ProvideValue(serviceProvider);
        }
    }

    
    /// <summary>
    /// Does the same as ImageSourceExtension, but through the non-generic interface only, with
    /// IconImageSource as the content property.
    /// </summary>
    [ContentPropertyAttribute("IconImageSource")]
    public class IconImageSourceExtension : IMarkupExtension
    {
        public string IconImageSource { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (IconImageSource == null || string.IsNullOrEmpty(IconImageSource))
            {
                return null;
            }
            else
            {
                return ImageSourceCustom.FromFile(IconImageSource);
            }

        }
    }

    /// <summary>
    /// On UWP, images are loaded from "Assets/Images/", so "logo.png" becomes
    /// "Assets/Images/logo.png". Other platforms pass the name through unchanged.
    /// </summary>
    public class ImageSourceCustom: ImageSource
    {
        public static ImageSource FromFile(string filename)
        {
            if(Device.RuntimePlatform == "UWP")
            {
                return ImageSource.FromFile("Assets/Images/" + filename);
            }
            else
            {
                return ImageSource.FromFile(filename);
            }
        }
    }


    /// <summary>
    /// Translates Text from the embedded ZenlaTix.AppResources. A "_colon" suffix asks for the
    /// translation of the shorter key with ":" appended.
    /// </summary>
    [ContentProperty("Text")]
    internal class TranslateExtension : IMarkupExtension
    {
        private const string ResourceId = "ZenlaTix.AppResources";

        /// <summary>
        /// Set only on iOS and Android. Elsewhere it stays null, and ResourceManager.GetString then
        /// uses the current UI culture.
        /// </summary>
        private readonly CultureInfo ci;

        public TranslateExtension()
        {
            if (Device.RuntimePlatform == Device.iOS ||
                Device.RuntimePlatform == Device.Android)
            {
                // Let the Local Interface return an Object
                ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
            }
        }

        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
                return "";

            var translation = "";
            try
            {
                // A new ResourceManager is built on every call rather than cached.
                ResourceManager resmgr = new ResourceManager(ResourceId, typeof(TranslateExtension).GetTypeInfo().Assembly);

                string keyName = Text;
                bool hasColon = false;
                
                if (Text.EndsWith("_colon"))
                {
                    // Cuts at the last underscore, which is the one that starts "_colon".
                    // "Due_Date_colon" gives the key "Due_Date".
                    keyName = Text.Substring(0, Text.LastIndexOf("_"));
                    hasColon = true;
                }

                // GetString(string name, CultureInfo culture)
                translation = resmgr.GetString(keyName, ci);

                // A missing resource shows the bare key without the colon, so "Due_Date_colon"
                // shows "Due_Date".
                if (translation == null)
                {
                    translation = keyName;
                }
                else if(hasColon)
                {
                    translation += ":";
                }
                
            }
            catch (Exception exx)
            {
                // On an exception the unstripped Text, suffix included, is shown and the error is
                // logged.
                translation = Text; // HACK: Returns the key, which GETS DISPLAYED TO THE USER
                Shared.WriteToLog(true, "TranslateExtension ProvideValue " + Text, exx.Message, true, null, null);
            }
            return translation;
        }
    }
    /// <summary>
    /// Same lookup as TranslateExtension, with Name as the content property and its own log
    /// message.
    /// </summary>
    [ContentProperty("Name")]
    internal class TranslateNameExtension : IMarkupExtension
    {
        private const string ResourceId = "ZenlaTix.AppResources";

        private readonly CultureInfo ci;

        public TranslateNameExtension()
        {
            if (Device.RuntimePlatform == Device.iOS ||
                Device.RuntimePlatform == Device.Android)
            {
                // Let the Local Interface return an Object
                ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
            }

        }

        public string Name { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Name == null)
                return "";

            var translation = "";
            try
            {
                ResourceManager resmgr = new ResourceManager(ResourceId, typeof(TranslateNameExtension).GetTypeInfo().Assembly);


                string keyName = Name;
                bool hasColon = false;

                if (Name.EndsWith("_colon"))
                {
                    keyName = Name.Substring(0, Name.LastIndexOf("_"));
                    hasColon = true;
                }

                // GetString(string name, CultureInfo culture)
                translation = resmgr.GetString(keyName, ci);

                if (translation == null)
                {
                    translation = keyName;
                }
                else if (hasColon)
                {
                    translation += ":";
                }
            }
            catch (Exception exx)
            {
                translation = Name; // HACK: Returns the key, which GETS DISPLAYED TO THE USER
                Shared.WriteToLog(true, "TranslateNameExtension ProvideValue " + Name, exx.Message, true, null, null);
            }
            return translation;
        }
    }
    /// <summary>
    /// Same lookup as TranslateExtension, with Title as the content property. Here the error is
    /// logged before the fallback is assigned.
    /// </summary>
    [ContentProperty("Title")]
    internal class TranslateTitleExtension : IMarkupExtension
    {
        private const string ResourceId = "ZenlaTix.AppResources";

        private readonly CultureInfo ci;

        public TranslateTitleExtension()
        {
            if (Device.RuntimePlatform == Device.iOS ||
                Device.RuntimePlatform == Device.Android)
            {
                // Let the Local Interface return an Object
                ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
            }

        }

        public string Title { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Title == null)
                return "";

            var translation = "";
            try
            {
                ResourceManager resmgr = new ResourceManager(ResourceId, typeof(TranslateTitleExtension).GetTypeInfo().Assembly);

               
                string keyName = Title;
                bool hasColon = false;

                if (Title.EndsWith("_colon"))
                {
                    keyName = Title.Substring(0, Title.LastIndexOf("_"));
                    hasColon = true;
                }

                // GetString(string name, CultureInfo culture)
                translation = resmgr.GetString(keyName, ci);

                if (translation == null)
                {
                    translation = keyName;
                }
                else if (hasColon)
                {
                    translation += ":";
                }

            }
            catch (Exception exx)
            {
                Shared.WriteToLog(true, "TranslateTitle.ProvideValue", exx.Message, true, null, null);
                translation = Title; // HACK: Returns the key, which GETS DISPLAYED TO THE USER
              
            }
            return translation;
        }
    }

    // base view model to simplify and provide some consistent behavior
    //  NoRecords, HasCustom

    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts empty. ChildCollections below is not initialized and stays null until a subclass
        /// sets it.
        /// </summary>
        public List<SLMobileDeviceFields> CustomFields;
        public bool InRefresh;
        public List<SLMobileDeviceChildIDOs> ChildCollections;
        public List<string> ChildList;

        public ICommand ChildCommand { get;  protected set; }

        public bool PreDisplay = true;
        public bool DoDocs = true;

        public string TableName = "";

        /// <summary>
        /// Every instance subscribes to three string-sender messages. "DoRefresh" calls refresh
        /// with HasUI true and does not await it, "UIUpdate" calls UIUpdate, and "Remap" passes the
        /// sender and field to RemapKeys.
        /// </summary>
        public BaseViewModel()
        {
            MessagingCenter.Subscribe<string>(this, "DoRefresh", (sender) => {
                refresh();
            });

            MessagingCenter.Subscribe<string>(this, "UIUpdate", (sender) => {
                UIUpdate();
            });

            MessagingCenter.Subscribe<string, LOCAL_RemapFields>(this, "Remap", (sender, field) => {
                RemapKeys(sender, field);
            });

            CustomFields = new List<SLMobileDeviceFields>();
            ChildList = new List<string>();
        }

        public abstract Task<bool> refresh(bool HasUI = true);
        public abstract void UIUpdate();

        public abstract void RemapKeys(string sender, LOCAL_RemapFields field);

        bool _noRecords;
        public bool NoRecords
        {
            get { return _noRecords; }
            set {
                _noRecords = value;
                RaisePropertyChanged("NoRecords");
            }
        }

        bool _hasCustom;
        public bool HasCustom
        {
            get { return _hasCustom; }
            set {
                _hasCustom = value;
                RaisePropertyChanged("HasCustom");
            }
        }

        bool _inValidation;
        public bool InValidation
        {
            get { return _inValidation; }
            set
            {
                _inValidation = value;
                RaisePropertyChanged("InValidation");
            }
        }

        #region Property Changed Boilerplate
        /// <summary>
        /// The setters below pass their names explicitly, so CallerMemberName fills the name only
        /// when a subclass calls this with no argument.
        /// </summary>
        protected void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// By default this completes with true at once. Subclasses override it to load their list
        /// data.
        /// </summary>
        public virtual async Task<bool> SetupListSources()
        {
            return await Task.FromResult(true);
        }

        /// <summary>
        /// Joins the pairs with AND in the dictionary's enumeration order. An empty value gives "IS
        /// NULL", a value starting with "(" gives "IN", and a value starting with "IS NOT" is
        /// appended as written. Any other value gives "=" with the value inserted as is, with no
        /// quoting. For example Site "'S1'", Item "" and Stat "('A','B')" give "Site='S1' AND Item
        /// IS NULL AND Stat IN ('A','B')". A null or empty dictionary gives "".
        /// </summary>
        public string BuildWhere(Dictionary<string,string> keys)
        {
            string res = "";
            if (keys == null) return "";
            foreach (KeyValuePair<string,string> pair in keys)
            {
                if(res == "")
                {
                    if (string.IsNullOrEmpty(pair.Value))
                    {
                        res = string.Format("{0} IS NULL", pair.Key);
                        
                    }
                    else if (pair.Value.StartsWith("("))
                    {
                        res = string.Format("{0} IN {1}", pair.Key, pair.Value);
                    }
                    else if(pair.Value.StartsWith("IS NOT"))
                    {
                        res = string.Format("{0} {1}", pair.Key, pair.Value);
                    }
                    else
                    {
                        res = string.Format("{0}={1}", pair.Key, pair.Value);
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(pair.Value))
                    {
                        res = string.Format("{0} AND {1} IS NULL", res, pair.Key);
                    }
                    else if (pair.Value.StartsWith("("))
                    {
                        res = string.Format("{0} AND {1} IN {2}", res, pair.Key, pair.Value);
                    }
                    else if (pair.Value.StartsWith("IS NOT"))
                    {
                        res = string.Format("{0} AND {1} {2}", res, pair.Key, pair.Value);
                    }
                    else
                    {
                        res = string.Format("{0} AND {1}={2}", res, pair.Key, pair.Value);
                    }
                }
            }

            return res;
        }

        // NOTE: when Page is popped from stack, make sure to cleanup subscribed messages
        public virtual void Cleanup()
        {
            // Clears every PropertyChanged handler, then removes the three subscriptions made in
            // the constructor. Without this step, messages would keep reaching view models whose
            // pages are gone.
            PropertyChanged = null;
            MessagingCenter.Unsubscribe<string>(this, "DoRefresh");

            MessagingCenter.Unsubscribe<string>(this, "UIUpdate");

            MessagingCenter.Unsubscribe<string, LOCAL_RemapFields>(this, "Remap");            

        }
    }




}
