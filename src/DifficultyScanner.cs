/*
 * Maps the game's normalized chaos value, clamped to 0..1, onto five named difficulty bands, each
 * 0.2 wide.
 */
using UnityEngine;

namespace ZortRichPresence
{
    internal static class DifficultyScanner
    {
        public static string TryGetDifficulty()
        {
            float normalized = Mathf.Clamp01(WorldServer.ChaosValueNormalized);

            // Example: 0.45 fails the first two checks and returns Expert. Anything at or above
            // 0.8, including values clamped down from above 1, returns Chaos.
            if (normalized < 0.2f)
            {
                return "Normal";
            }

            if (normalized < 0.4f)
            {
                return "Hard";
            }

            if (normalized < 0.6f)
            {
                return "Expert";
            }

            if (normalized < 0.8f)
            {
                return "Unforgiving";
            }

            return "Chaos";
        }
    }
}
