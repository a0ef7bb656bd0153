using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace UITweaks;

/// <summary>Bundles the UI tweaks; a feature whose standalone plugin is loaded is left to that plugin.</summary>
[BepInPlugin("ValviVio.UITweaks", "UITweaks", "0.1.0")]
[BepInDependency("ForgeSmartToggle", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ValviVio.ForgeSmartToggle", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("InscryptionWarning", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ValviVio.InscryptionWarning", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("RerollConfirmation", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ValviVio.RerollConfirmation", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    // Polling the config file's write time cheaply instead of a FileSystemWatcher
    const float ConfigPollSeconds = 1f;

    private DateTime configWriteTime;
    private float nextConfigPoll;

    internal static ManualLogSource Logger = new ManualLogSource("ValviVio.UITweaks");
    private Harmony harmony;

    public void Awake()
    {
        Logger = base.Logger;
        harmony = new Harmony("ValviVio.UITweaks");

        Feature("ForgeSmartToggle", "ForgeSmartToggle", () => ForgeSmartToggle.HybridForgePatch.Init(Config));
        Feature("InscryptionWarning", "InscryptionWarning", () => InscryptionWarning.MapHintPatch.Init(Config));
        Feature("RerollConfirmation", "RerollConfirmation", () => RerollConfirmation.RerollGoldThreshold.Init(Config));
        Feature("JudgesScales", null, () => JudgesScales.JudgesScalesHandSelection.Init(Config));
        Feature("TitanTransitions", null, () => TitanTransitions.TitanTransitions.Init(Config));
        Feature("GreedBlights", null, () => GreedBlights.GreedBlightAura.Init(Config));
        Feature("DeckColumns", null, () => DeckColumns.DeckColumns.Init(Config));

        configWriteTime = ReadConfigWriteTime();
        Logger.LogInfo("Plugin ValviVio.UITweaks is loaded!");
    }

    /// <summary>Bind a feature's config, and patch it unless its standalone twin is loaded.
    ///
    /// The feature's patches are all the types in the namespace <c>UITweaks.</c> followed
    /// by its name. The twin counts as loaded under its GUID with or without the
    /// <c>ValviVio.</c> prefix.</summary>
    /// <param name="standaloneGuid">The twin's GUID, null when there is none.</param>
    /// <param name="init">Binds the feature's config entries.</param>
    private void Feature(string name, string standaloneGuid, Action init)
    {
        // Config entries are bound even when the twin plugin is loaded, so the settings stay in
        // the file and the live reload finds them either way.
        init();
        if (standaloneGuid != null && IsLoaded(standaloneGuid))
        {
            Logger.LogInfo($"{name}: off, the {standaloneGuid} plugin is loaded and provides it.");
            return;
        }
        // Only types whose namespace equals this exactly are patched, so a nested namespace under
        // a feature would be skipped.
        var prefix = "UITweaks." + name;
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
        {
            if (type.Namespace == prefix)
            {
                harmony.PatchAll(type);
            }
        }
    }

    private static bool IsLoaded(string standaloneGuid)
        => Chainloader.PluginInfos.ContainsKey(standaloneGuid)
            || Chainloader.PluginInfos.ContainsKey("ValviVio." + standaloneGuid);

    public void Update()
    {
        PollConfig();
        // Runs every frame; the call returns at once unless a Judge's Scales selection is active.
        JudgesScales.JudgesScalesHandSelection.KeepDiscardButtonSelected();
    }

    /// <summary>Pick up edits to the config file without restarting the game.
    ///
    /// The file's write time is polled once a second, and a change is applied through
    /// ConfigFile.Reload, whose SettingChanged events the Judge's Scales tint listens to.</summary>
    private void PollConfig()
    {
        // Real time is used rather than scaled time, so the Titan boost or a paused game does not
        // change the poll rate.
        if (Time.realtimeSinceStartup < nextConfigPoll)
        {
            return;
        }
        nextConfigPoll = Time.realtimeSinceStartup + ConfigPollSeconds;

        var now = ReadConfigWriteTime();
        if (now == configWriteTime)
        {
            return;
        }
        configWriteTime = now;
        try
        {
            Config.Reload();
        }
        catch (Exception e)
        {
            // A half-saved file: try again when it changes again
            Logger.LogWarning("Could not reload the config file: " + e.Message);
            return;
        }
        // The write time is read again after the reload, because Reload may itself touch the file
        // and would otherwise look like a fresh edit on the next poll.
        configWriteTime = ReadConfigWriteTime();
        Logger.LogDebug("Config reloaded.");
    }

    private DateTime ReadConfigWriteTime()
    {
        try
        {
            return File.GetLastWriteTimeUtc(Config.ConfigFilePath);
        }
        catch (Exception e)
        {
            Logger.LogDebug("Could not stat the config file: " + e.Message);
            // On a failed stat the last known time is returned, so the poll sees no change rather
            // than a spurious one.
            return configWriteTime;
        }
    }
}
