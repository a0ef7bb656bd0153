using HarmonyLib;

namespace UITweaks.TitanTransitions
{
    /// <summary>
    /// Skips the fight-or-leave event's closing page after Venture Forth, the map's run-up to the Titan, and
    /// the map's victory lap after the Titan falls.
    /// </summary>
    internal static partial class TitanTransitions
    {
        private const string Knot = "TrueFinalBossUnlockC"; // knot of the fight-or-leave story event

        /// <summary>
        /// The fight-or-leave event's closing page, skipped once the player has chosen to fight: the event is
        /// left and the map returned to at once.
        /// </summary>
        [HarmonyPatch(typeof(StoryEventScreen), nameof(StoryEventScreen.OnStoryFinished))]
        private static class DepartPage
        {
            private static bool Prefix(StoryEventScreen __instance, StoryEventData ___storyContent,
                SaveManager ___saveManager)
            {
                // Any other event, or this one when the player leaves rather than fights, keeps
                // the game's own closing page.
                if (!Enabled.Value || ___storyContent?.KnotName != Knot || ___saveManager == null ||
                    !___saveManager.GetRunState().HasChosenToFightTfb())
                {
                    return true;
                }

                Plugin.Logger.LogDebug("Titan transition: skipping the event's closing page.");
                Traverse screen = Traverse.Create(__instance);
                // Leave runs before ReturnToMap, and both are private, so they are called by name.
                screen.Method("Leave").GetValue();
                screen.Method("ReturnToMap").GetValue();
                return false;
            }
        }
    }
}
