/*
 * Answers whether a named app feature is turned on. It checks a locally stored flag first and
 * otherwise queries the server's AppFeatures collection. An active result is cached locally as "1"
 * so later checks skip the server, while ResetFeatureEnabled sets the cached flag back to "0".
 */
using System;
using System.Threading.Tasks;
using ZenlaTix;
using ZenlaTix.Interfaces;

namespace ZenlaTix.Process
{
    public class AppFeature : IAppFeature
    {
        private readonly ILogger Logger;
        private readonly IEssentialsWrapper EssentialsWrapper;
        private readonly RestService RestService;

        public AppFeature(
            ILogger logger,
            IEssentialsWrapper essentialsWrapper,
            RestService restService)
        {
            this.Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.EssentialsWrapper = essentialsWrapper ?? throw new ArgumentNullException(nameof(essentialsWrapper));
            this.RestService = restService ?? throw new ArgumentNullException(nameof(restService));
        }

        public async Task<bool> IsFeatureEnabled(string featureName)
        {
            try
            {
                Logger.WriteToLogAsync(false, "Checking for Feature " + featureName);
                var featureEnabled = await EssentialsWrapper.GetValueAsync(featureName);
                // Only the exact value "1" counts as cached; inactive or unknown features are
                // never stored, so every check for them goes back to the server.
                if (featureEnabled == "1")
                {
                    Logger.WriteToLogAsync(false, "Feature " + featureName + " is already enabled");
                    return true;
                }
                // Requests the FeatureId and Active columns (%2C is an encoded comma) filtered to
                // this feature; single quotes in the name are doubled so the name stays a single
                // quoted string literal.
                DataSync data = await RestService.RefreshData("AppFeatures", "json/AppFeatures/FeatureId%2CActive/adv/?readonly=true&filter=FeatureId='" + featureName?.Replace("'", "''") + "'");
                if (data.MessageCode != 0)
                {
                    Logger.WriteToLogAsync(false, "Error Checking Feature " + featureName);
                    if (!string.IsNullOrEmpty(data.Message))
                    {
                        Logger.WriteToLogAsync(false, data.Message);
                    }
                    return false;
                }
                if (data.Items?.Count == 0)
                {
                    Logger.WriteToLogAsync(false, "Feature " + featureName + " not found");
                    return false;
                }
                // Items[0][1] is the Active column of the first matching row, following the column
                // order requested above.
                if (data.Items[0][1].Value == "1")
                {
                    Logger.WriteToLogAsync(false, "Feature " + featureName + " active");
                    await EssentialsWrapper.StoreValueAsync(featureName, "1");
                    return true;
                }
                Logger.WriteToLogAsync(false, "Feature " + featureName + " not active");
                return false;
            }
            catch (Exception)
            {
                // Any exception, including a failed server call, reports the feature as disabled.
                return false;
            }
        }

        public async Task<bool> ResetFeatureEnabled(string featureName)
        {
            Logger.WriteToLogAsync(false, "Checking for Feature Flag Locally " + featureName);
            var featureEnabled = await EssentialsWrapper.GetValueAsync(featureName);
            if (featureEnabled == "1")
            {
                Logger.WriteToLogAsync(false, "Feature " + featureName + " Found.  Resetting.");
                await EssentialsWrapper.StoreValueAsync(featureName, "0");
            }
            // Always reports true, whether or not a cached flag was found.
            return true;
        }
    }
}
