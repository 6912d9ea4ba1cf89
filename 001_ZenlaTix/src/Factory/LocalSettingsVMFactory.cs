/*
 * Builds the local settings view model and decides how to open the settings database. The config
 * string comes from secure storage or, failing that, from a bundled config.txt. Create blocks on
 * CreateAsync for up to 30 seconds and returns null if it has not finished by then.
 */
using ZenlaTix.Process;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZenlaTix.Interfaces;
using ZenlaTix.Constant;
using ZenlaTix.REST;

namespace ZenlaTix.Factory
{
    public static class LocalSettingsVMFactory
    {
        public static LocalSettingsViewModel Create(IEssentialsWrapper essentialsWrapper, IAppFeature appFeature)
        {
            LocalSettingsViewModel settings = null;

            
            // The async work runs on a pool thread so its awaits do not need the blocked caller's
            // thread. The result of Wait is ignored, so a timeout leaves settings null.
            Task.Run(async () => {
                settings = await CreateAsync(essentialsWrapper, appFeature);
            }).Wait(30000);
            return settings;
        }

        public static async Task<LocalSettingsViewModel> CreateAsync(IEssentialsWrapper essentialsWrapper, IAppFeature appFeature)
        {
            string config = await essentialsWrapper.GetValueAsync(SecureKeys.Config);
            if (string.IsNullOrEmpty(config))
            {
                // Trailing newlines are trimmed, and a config found in the file is copied to
                // secure storage without awaiting the store.
                config = DependencyService.Get<IFileInput>().ReadFileText("config.txt")?.TrimEnd('\n');
                if (!string.IsNullOrEmpty(config))
                {
                    essentialsWrapper.StoreValueAsync(SecureKeys.Config, config);
                }
            }

            DatabaseIntegration<LOCAL_Settings> db;
            // With a config, the integration opens with it. Otherwise a logged-in session uses the
            // default integration, and any other case also calls CreateDatabase.
            if (!string.IsNullOrEmpty(config))
            {
                db = new DatabaseIntegration<LOCAL_Settings>(true, config);
            }
            else if (Shared.LocalSettings != null && Shared.LocalSettings.bIsLoggedIn)
            {
                db = new DatabaseIntegration<LOCAL_Settings>();
            }
            else
            {
                db = new DatabaseIntegration<LOCAL_Settings>();
                DataHelper.CreateDatabase();
            }

            return new LocalSettingsViewModel(db, essentialsWrapper, appFeature);
        }
    }
}
