/*
 * Checks the plug-in's start-up, its standing aside for a standalone plug-in, and its config
 * reloading, all against the fixture's shared, already-awoken plug-in. Every test that changes
 * patches, plug-in registrations or the config file puts them back in its finally block, because
 * the other tests in the "Plugin" collection rely on that single instance.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace UITweaks.Tests;

[Collection("Plugin")]
public class PluginTests(PluginFixture fixture)
{
    /// <summary>
    /// These are looked up once and used as keys into Harmony's patch info.
    /// </summary>
    private static readonly MethodBase BuyButtonRefresh = AccessTools.Method(typeof(BuyButton), nameof(BuyButton.Refresh));
    private static readonly MethodBase RefreshMode = AccessTools.Method(typeof(DeckScreen), nameof(DeckScreen.RefreshMode));

    [Fact]
    public void AwakeBindsEverySectionPatchesEveryFeatureAndSaysSo()
    {
        Assert.Contains("Plugin ValviVio.UITweaks is loaded!", fixture.Log.ToString());
        Assert.Equal("ValviVio.UITweaks.cfg", Path.GetFileName(fixture.ConfigPath));
        string file = File.ReadAllText(fixture.ConfigPath);
        // Every feature must have written its own section to the config file.
        foreach (string section in new[] { "DeckColumns", "ForgeSmartToggle", "GreedBlights", "InscryptionWarning",
                     "JudgesScales", "PyretapCost", "RerollConfirmation", "TitanTransitions" })
        {
            Assert.Contains($"[{section}]", file);
        }
        // Each entry is the game method that one feature patches. Each must list the plug-in's id
        // among its patch owners.
        foreach (MethodBase patched in new[] { RefreshMode, AccessTools.Method(typeof(ForgeToggle), "OnClick"),
                     AccessTools.Method(typeof(CardUI), "SetEdgeFxActive"), AccessTools.Method(typeof(MapNodeUI), "RefreshHint"),
                     AccessTools.Method(typeof(HandSelectionUI), "SelectCard"), AccessTools.Method(typeof(CardUI), "UpdateCostLabel"),
                     BuyButtonRefresh, AccessTools.Method(typeof(MapScreen), "TransitionOutOfBattle") })
        {
            Assert.Contains("ValviVio.UITweaks", Harmony.GetPatchInfo(patched).Owners);
        }
    }

    [Fact]
    public void AFeatureStepsAsideForItsStandalonePluginAndKeepsItsConfig()
    {
        // A registration under the standalone plug-in's id is enough to make the feature step
        // aside. A fresh temporary config folder gives the second instance its own file.
        Chainloader.PluginInfos["ValviVio.RerollConfirmation"] = new PluginInfo();
        Paths.ConfigPath = Directory.CreateTempSubdirectory("uitweaks").FullName;
        Plugin second = null;
        try
        {
            string log = fixture.Logged(() => second = new GameObject("Second").AddComponent<Plugin>());

            Assert.Contains("RerollConfirmation: off, the RerollConfirmation plugin is loaded and provides it.", log);
            // One postfix means that only the fixture's copy of the reroll patches is present, and
            // the second instance added none.
            Assert.Single(Harmony.GetPatchInfo(BuyButtonRefresh).Postfixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(MerchantScreen), "TryPurchase")).Prefixes);
            // The deck-column postfix appears twice because the second instance still patched that
            // feature.
            Assert.Equal(2, Harmony.GetPatchInfo(RefreshMode).Postfixes.Count);
            Assert.Contains("[RerollConfirmation]", File.ReadAllText(second.Config.ConfigFilePath));
        }
        finally
        {
            // Back to the fixture's plug-in alone: its patches once, its config bound.
            Chainloader.PluginInfos.Remove("ValviVio.RerollConfirmation");
            Object.Destroy(second);
            new Harmony("ValviVio.UITweaks").UnpatchAll("ValviVio.UITweaks");
            fixture.Plugin.Awake();
        }
    }

    [Fact]
    public void AnEditedFileIsReloadedWhileFramesRun()
    {
        string path = fixture.ConfigPath;
        string original = File.ReadAllText(path);
        var deck = new DeckScreen();
        try
        {
            // Cutting Columns from 6 to 5 is only seen after a frame in which the plug-in notices
            // the changed file.
            File.WriteAllText(path, original.Replace("Columns = 6", "Columns = 5"));
            fixture.StepUntilLogged("Config reloaded.");
            deck.RefreshMode();
            Assert.Equal(5, deck.cardGrid.constraintCount);

            File.Delete(path);
            fixture.StepUntilLogged("Could not reload the config file: ");
            // The plug-in goes on: the file's next change is reloaded.
            File.WriteAllText(path, original);
            fixture.StepUntilLogged("Config reloaded.");
        }
        finally
        {
            File.WriteAllText(path, original);
            fixture.Plugin.Config.Reload();
        }
    }
}
