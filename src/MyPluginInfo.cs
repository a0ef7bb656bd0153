/*
 * Holds the plugin's identifier, display name and version as compile-time constants.
 */
namespace UITweaks
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "ValviVio.UITweaks";
        public const string PLUGIN_NAME = "UITweaks";
        public const string PLUGIN_VERSION = "0.1.0";
    }
}
