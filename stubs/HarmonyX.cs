// Stand-in for the one member the plug-in calls from BepInEx's own Harmony build (HarmonyX), which no
// registry here serves: it hands on to the served Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// Removes only the patches made under this instance's id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
