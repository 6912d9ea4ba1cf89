/*
 * Central string key names for the configuration, device ID, and the force-resync and force-key
 * entries.
 */
namespace ZenlaTix.Constant
{
    public static class SecureKeys
    {
        public static readonly string Config = "configuration";
        public static readonly string DeviceID = "DeviceID";
        public static readonly string ForceResync = "ForceResync";
        public static readonly string ForceKey = "ForceKey";
    }
}
