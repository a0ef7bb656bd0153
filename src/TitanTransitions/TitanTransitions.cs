using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UITweaks.TitanTransitions
{
    /// <summary>
    /// Skips the fight-or-leave event's closing page after Venture Forth, the map's run-up to the Titan, and
    /// the map's victory lap after the Titan falls.
    /// </summary>
    internal static class TitanTransitions
    {
        internal const string Section = "TitanTransitions";

        private const string Knot = "TrueFinalBossUnlockC"; // knot of the fight-or-leave story event

        internal static ConfigEntry<bool> Enabled;

        public static void Init(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "Skip the fight-or-leave event's closing page after Venture Forth, the map's run-up to the "
                + "Titan, and its victory lap after the Titan falls.");
        }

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

        /// <summary>
        /// The map's two transitions around the Titan: the run-up, replaced by loading the battle directly,
        /// and the victory lap after it falls, replaced by ending the run directly.
        /// </summary>
        [HarmonyPatch(typeof(MapScreen), nameof(MapScreen.TransitionOutOfBattle))]
        private static class MapSkipped
        {
            private static bool Prefix(MapScreen __instance, SaveManager ___saveManager,
                RelicManager ___relicManager, GameStateManager ___gameStateManager)
            {
                if (!Enabled.Value || ___saveManager == null)
                {
                    return true;
                }

                switch (___saveManager.GetVictorySectionState())
                {
                    case SaveManager.VictorySectionState.Prepare:
                    {
                        Plugin.Logger.LogDebug("Titan transition: skipping the map's run-up, loading the battle.");
                        // The sequence is set at once, before the one-frame wait.
                        ___saveManager.SetGameSequence(SaveData.GameSequence.InScenario, true);
                        // Relic effects for departing are applied before the scenario loads. The
                        // coroutine runs on the map screen, so if that object is disabled or
                        // destroyed before the next frame, neither step runs.
                        __instance.StartCoroutine(NextFrame(() =>
                        {
                            ___relicManager.ApplyDepartDestinationRelicEffects();
                            ___saveManager.LoadScenario();
                        }));
                        return false;
                    }
                    case SaveManager.VictorySectionState.FinishSummary:
                    {
                        // Other victories keep the game's own victory lap.
                        if (___saveManager.GetVictoryTypeAfterGameOver() != SaveManager.VictoryType.TrueFinalBoss)
                        {
                            return true;
                        }

                        Plugin.Logger.LogDebug("Titan transition: skipping the map's victory lap, ending the run.");
                        ___saveManager.SetGameSequence(SaveData.GameSequence.InScenario, true);
                        __instance.StartCoroutine(NextFrame(() =>
                        {
                            // Runs one frame later, outside this prefix, on the map screen's
                            // coroutine like the run-up.
                            ___gameStateManager.EndGame(GameStateManager.EndGameReason.RunVictory);
                        }));
                        return false;
                    }
                    default:
                        return true;
                }
            }

            /// <summary>
            /// Runs the action on the next frame.
            /// </summary>
            private static System.Collections.IEnumerator NextFrame(System.Action action)
            {
                yield return null;
                action();
            }
        }
    }
}
