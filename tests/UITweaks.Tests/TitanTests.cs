/*
 * Checks the Titan transitions. Choosing to fight skips the unlock event's closing page. Leaving a
 * battle before or after the Titan falls takes a shortcut, and the Titan's sequences run at five
 * times normal speed until a following step brings the time scale back to 1. The checks build just
 * enough of the save, map and combat state for each game method and then read the resulting flags,
 * sequences and time scale.
 */
using UnityEngine;
using Xunit;

namespace UITweaks.Tests;

[Collection("Plugin")]
public class TitanTests(PluginFixture fixture)
{
    /// <summary>Whether the event's closing page shows; otherwise it must have been left for the map.</summary>
    private static bool ClosingPageShown(string knot, bool chosenToFight)
    {
        var screen = new StoryEventScreen
        {
            storyContent = new StoryEventData { KnotName = knot },
            saveManager = new SaveManager { runState = { chosenToFightTfb = chosenToFight } },
        };
        screen.OnStoryFinished();
        // The closing page is skipped exactly when the screen was left and the map came back.
        Assert.Equal(!screen.closingPageShown, screen.left && screen.returnedToMap);
        return screen.closingPageShown;
    }

    [Fact]
    public void ChoosingToFightTheTitanSkipsTheEventsClosingPage()
    {
        // Only the "TrueFinalBossUnlockC" knot with a fight chosen skips the page. Any other
        // event, or declining the fight, keeps it.
        Assert.False(ClosingPageShown("TrueFinalBossUnlockC", true));
        Assert.True(ClosingPageShown("TrueFinalBossUnlockC", false));
        Assert.True(ClosingPageShown("SomeOtherEvent", true));
    }

    private static MapScreen Map(SaveManager.VictorySectionState state, SaveManager.VictoryType victory = SaveManager.VictoryType.None)
    {
        var save = new SaveManager { victorySectionState = state, victoryType = victory };
        MapScreen map = new GameObject("Map").AddComponent<MapScreen>();
        map.saveManager = save;
        map.relicManager = new RelicManager { saveManager = save };
        map.gameStateManager = new GameStateManager();
        // Each map starts hidden, so that each case shows whether leaving the battle brought the
        // map back.
        map.gameObject.SetActive(false);
        return map;
    }

    [Fact]
    public void TheRunUpLoadsTheBattleAndThePostTitanVictoryLapEndsTheRun()
    {
        MapScreen runUp = Map(SaveManager.VictorySectionState.BeforeTitanFalls);
        runUp.TransitionOutOfBattle();
        Assert.Equal(SaveData.GameSequence.OverarchingBattleTransition, runUp.saveManager.gameSequence);
        // The sequence switches at once, but the depart effects and the scenario load wait one
        // frame.
        Assert.Equal((0, 0), (runUp.relicManager.departEffectsApplied, runUp.saveManager.scenariosLoaded));
        Frame.Step();
        Assert.Equal((1, 1), (runUp.relicManager.departEffectsApplied, runUp.saveManager.scenariosLoaded));
        // The map stays hidden throughout.
        Assert.False(runUp.gameObject.activeSelf);

        MapScreen lap = Map(SaveManager.VictorySectionState.SectionAfterTitanFalls, SaveManager.VictoryType.PostTitanCompletion);
        lap.TransitionOutOfBattle();
        Assert.Null(lap.gameStateManager.endGameReason);
        Frame.Step();
        // After the post-Titan victory lap, the run ends victorious one frame later.
        Assert.Equal(GameStateManager.EndGameReason.Victorious, lap.gameStateManager.endGameReason);
        Assert.False(lap.gameObject.activeSelf);

        // A section with no victory, or one after a standard victory, takes the game's usual path
        // and shows the map.
        foreach (MapScreen map in new[] { Map(SaveManager.VictorySectionState.None),
                     Map(SaveManager.VictorySectionState.SectionAfterTitanFalls, SaveManager.VictoryType.Standard) })
        {
            map.TransitionOutOfBattle();
            Assert.True(map.gameObject.activeSelf);
        }
    }

    [Fact]
    public void TheTitansSequencesRunSpedUpAndNormalSpeedComesBack()
    {
        PluginFixture.Run();
        TimeScaleManager timeScale = AllGameManagers.Instance.GetTimeScaleManager();
        MonoBehaviour runner = new GameObject("Battle").AddComponent<MonoBehaviour>();
        var titan = new HeroManager { IsTrueFinalBoss = true };
        foreach (System.Collections.IEnumerator sequence in new[] { titan.BeginInitialSpawn(),
                     titan.DoTrueFinalBossSpawning(), titan.PerformHellforgedBossRelentlessAction() })
        {
            runner.StartCoroutine(sequence);
            // While a Titan sequence is running, the time scale is 5. The next frame finishes the
            // sequence and restores 1.
            timeScale.RefreshTimeScale();
            Assert.Equal(5f, Time.timeScale);
            Frame.Step();
            Assert.Equal(1f, Time.timeScale);
        }
        // A spawn by a hero that is not the Titan leaves the speed alone.
        runner.StartCoroutine(new HeroManager().BeginInitialSpawn());
        Assert.Equal(1f, Time.timeScale);

        // The Titan's kill cam speeds things up until the victory UI shows.
        new CombatManager().ShowKillCam(new CharacterState { trueFinalBoss = true });
        Assert.Equal(5f, Time.timeScale);
        new GameScreen().ShowVictoryUI();
        Assert.Equal(1f, Time.timeScale);

        MapScreen lap = Map(SaveManager.VictorySectionState.SectionAfterTitanFalls, SaveManager.VictoryType.Standard);
        // A victory lap after a standard victory starts sped up until combat starts or the game
        // ends.
        lap.Initialize();
        Assert.Equal(5f, Time.timeScale);
        new CombatManager().StartCombat();
        Assert.Equal(1f, Time.timeScale);
        lap.Initialize();
        new GameStateManager().EndGame(GameStateManager.EndGameReason.Victorious);
        Assert.Equal(1f, Time.timeScale);

        new CombatManager().ShowKillCam(new CharacterState { trueFinalBoss = true });
        using (fixture.Set("TitanTransitions", "Enabled", "false"))
        {
            // While the feature is disabled, a refresh gives normal speed even during the Titan's
            // kill cam.
            timeScale.RefreshTimeScale();
            Assert.Equal(1f, Time.timeScale);
        }
        // The victory UI ends the kill cam's speed-up, so the shared time scale is normal again
        // after this test.
        new GameScreen().ShowVictoryUI();
    }
}
