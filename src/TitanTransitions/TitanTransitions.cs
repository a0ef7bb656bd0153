using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UITweaks.TitanTransitions;

/// <summary>The Titan's cutscenes, sped up, and the map's run-up and victory lap cut.
///
/// All of it reads the save manager's <c>VictorySectionState</c>:
///
/// - <b>The run-up</b>: while it is BeforeTitanFalls, leaving a battle goes straight on to
///   the next scenario instead of the map, with the relics' depart effects applied on the way.
/// - <b>The victory lap</b>: once it is SectionAfterTitanFalls with a post-Titan completion,
///   leaving a battle ends the run as a victory.
/// - <b>Sped up</b>: the Titan battle's opening, the Titan's arrival, the floors it tears down,
///   its kill cam and a victory lap that is not skipped run <c>SpeedFactor</c> times faster.</summary>
internal static partial class TitanTransitions
{
    internal const string Section = "TitanTransitions";

    internal static ConfigEntry<bool> Enabled;
    private static ConfigEntry<float> speedFactor;

    /// <summary>Whether the time scale is currently multiplied.</summary>
    private static bool boosting;

    public static void Init(ConfigFile config)
    {
        Enabled = config.Bind(Section, "Enabled", true,
            "Skip the fight-or-leave event's closing page after Venture Forth, the map's run-up to the Titan "
            + "and its victory lap after the Titan falls, and speed the Titan's arrival, the floors it destroys and its death up in the battle.");
        speedFactor = config.Bind(Section, "SpeedFactor", 5.0f,
            new ConfigDescription("How many times faster the sped-up sequences run. 1 is the game's own pace.",
                new AcceptableValueRange<float>(1f, 20f)));
    }

    /// <summary>Turn <c>SpeedFactor</c> on or off, and have the game's TimeScaleManager
    /// rebuild the time scale, which the Multiply postfix below multiplies while the boost is on.</summary>
    internal static void Boost(bool on)
    {
        // Repeated calls with the same state are ignored, so overlapping sped-up sequences do not
        // refresh the time scale needlessly.
        if (boosting == on)
        {
            return;
        }
        boosting = on;
        Plugin.Logger.LogDebug(on ? "Titan transition: speeding up." : "Titan transition: normal speed.");
        // Either manager may be absent, in which case only the flag changes and the next refresh
        // applies it.
        AllGameManagers.Instance?.GetTimeScaleManager()?.RefreshTimeScale();
    }

    /// <summary>Run a coroutine with the boost on, off however the coroutine ends, also
    /// when it throws.</summary>
    private static IEnumerator Sped(IEnumerator inner)
    {
        Boost(true);
        try
        {
            // The inner coroutine is driven by hand so the finally below runs when the outer one
            // is stopped or disposed, not only when it finishes.
            while (inner.MoveNext())
            {
                yield return inner.Current;
            }
        }
        finally
        {
            Boost(false);
        }
    }

    /// <summary>Multiply the time scale while the boost is on, after the game has built it.</summary>
    [HarmonyPatch(typeof(TimeScaleManager), nameof(TimeScaleManager.RefreshTimeScale))]
    private static class Multiply
    {
        private static void Postfix()
        {
            // Checking Enabled here lets a config reload stop the speed-up at the next refresh
            // even while boosting stays set.
            if (boosting && Enabled.Value)
            {
                // Multiplies after the game built the scale, so with SpeedFactor 5 a base scale of
                // 1 becomes 5; the range limits it to 1 to 20.
                Time.timeScale *= speedFactor.Value;
            }
        }
    }

    /// <summary>Cut the map's run-up to the Titan's battle and the victory lap after it.
    ///
    /// TransitionOutOfBattle runs after every battle, so the state is checked:
    /// BeforeTitanFalls loads the next scenario directly, and SectionAfterTitanFalls with
    /// a post-Titan completion ends the run. Every other case keeps the original flow.</summary>
    [HarmonyPatch(typeof(MapScreen), nameof(MapScreen.TransitionOutOfBattle))]
    private static class MapSkipped
    {
        /// <param name="saveManager">The run's save state, supplying the section state and the game sequence.</param>
        /// <param name="relicManager">Applies the depart relic effects, since there is no map exit to trigger them.</param>
        /// <param name="gameStateManager">Ends the run, on the post-victory path.</param>
        private static bool Prefix(MapScreen __instance, SaveManager ___saveManager,
            RelicManager ___relicManager, GameStateManager ___gameStateManager)
        {
            if (!Enabled.Value || ___saveManager == null)
            {
                return true;
            }
            switch (___saveManager.GetVictorySectionState())
            {
                case SaveManager.VictorySectionState.BeforeTitanFalls:
                    // The sequence is set at once, the relic effects and the load follow a frame later
                    Plugin.Logger.LogDebug("Titan transition: skipping the map's run-up, loading the battle.");
                    // The sequence is set before the original method is skipped, and the work
                    // waits a frame via NextFrame so it runs outside this transition call.
                    ___saveManager.SetGameSequence(SaveData.GameSequence.OverarchingBattleTransition, true);
                    __instance.StartCoroutine(NextFrame(() =>
                    {
                        ___relicManager.ApplyDepartDestinationRelicEffects();
                        ___saveManager.LoadScenario();
                    }));
                    return false;
                case SaveManager.VictorySectionState.SectionAfterTitanFalls:
                    // Other victory types in this section fall through to the game's own map and
                    // to the VictoryLap speed-up.
                    if (___saveManager.GetVictoryTypeAfterGameOver() == SaveManager.VictoryType.PostTitanCompletion)
                    {
                        Plugin.Logger.LogDebug("Titan transition: skipping the map's victory lap, ending the run.");
                        ___saveManager.SetGameSequence(SaveData.GameSequence.OverarchingBattleTransition, true);
                        __instance.StartCoroutine(NextFrame(() =>
                            ___gameStateManager.EndGame(GameStateManager.EndGameReason.Victorious)));
                        return false;
                    }
                    break;
            }
            return true;
        }

        private static IEnumerator NextFrame(System.Action action)
        {
            yield return null;
            action();
        }
    }

    /// <summary>Speed up a victory lap that is not skipped: the boost is on while the map
    /// shows such a lap, and off on every other map.</summary>
    [HarmonyPatch(typeof(MapScreen), nameof(MapScreen.Initialize))]
    private static class VictoryLap
    {
        private static void Postfix(SaveManager ___saveManager)
        {
            // Called on every map initialization, so it also switches the boost off on any map
            // that is not an unskipped victory lap.
            Boost(___saveManager != null
                && ___saveManager.GetVictorySectionState() == SaveManager.VictorySectionState.SectionAfterTitanFalls
                && ___saveManager.GetVictoryTypeAfterGameOver() != SaveManager.VictoryType.PostTitanCompletion);
        }
    }

    /// <summary>Turn the boost off when the run ends, so it cannot outlive a run.</summary>
    [HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.EndGame))]
    private static class RunOver
    {
        private static void Prefix() => Boost(false);
    }

    /// <summary>Turn the boost off when a battle starts, so it cannot linger into one.</summary>
    [HarmonyPatch(typeof(CombatManager), nameof(CombatManager.StartCombat))]
    private static class BattleStart
    {
        private static void Prefix() => Boost(false);
    }

    /// <summary>Speed up the opening spawn of the Titan's battle; other battles open at the game's pace.</summary>
    [HarmonyPatch(typeof(HeroManager), nameof(HeroManager.BeginInitialSpawn))]
    private static class BattleOpening
    {
        /// <param name="__instance">The Hero's manager, asked whether this is the Titan's battle.</param>
        private static IEnumerator Postfix(IEnumerator __result, HeroManager __instance) =>
            __instance.IsTrueFinalBoss ? Sped(__result) : __result;
    }

    /// <summary>Speed up the Titan's arrival.</summary>
    [HarmonyPatch(typeof(HeroManager), nameof(HeroManager.DoTrueFinalBossSpawning))]
    private static class TitanArrival
    {
        private static IEnumerator Postfix(IEnumerator __result) => Sped(__result);
    }

    /// <summary>Speed up the Titan tearing down the floors.</summary>
    [HarmonyPatch(typeof(HeroManager), nameof(HeroManager.PerformHellforgedBossRelentlessAction))]
    private static class FloorsTornDown
    {
        private static IEnumerator Postfix(IEnumerator __result) => Sped(__result);
    }

    /// <summary>Speed up the Titan's death: the boost goes on when the kill cam shows the Titan,
    /// and stays on until the victory screen or the end of the run turns it off.</summary>
    [HarmonyPatch(typeof(CombatManager), nameof(CombatManager.ShowKillCam))]
    private static class TitanFalls
    {
        private static void Prefix(CharacterState killedCharacter)
        {
            // The boost is left on here; VictoryScreen, RunOver or BattleStart switch it off.
            if (killedCharacter != null && killedCharacter.IsTrueFinalBoss())
            {
                Boost(true);
            }
        }
    }

    /// <summary>Turn the boost off when the victory screen shows, so nothing outside
    /// a sped-up sequence is touched.</summary>
    [HarmonyPatch(typeof(GameScreen), nameof(GameScreen.ShowVictoryUI))]
    private static class VictoryScreen
    {
        private static void Prefix() => Boost(false);
    }
}
