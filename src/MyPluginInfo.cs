/*
 * Holds the plugin id, display name and version used by the plugin attribute and the Harmony
 * instance.
 */
namespace ZortRichPresence
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "ZortRichPresence";
        public const string PLUGIN_NAME = "Zort Rich Presence";
        public const string PLUGIN_VERSION = "1.1.0";
    }
}
