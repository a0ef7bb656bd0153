using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace UITweaks
{
    /// <summary>
    /// UITweaks: several interface changes, each of which used to live in its own small plugin, in one.
    ///
    /// A feature whose standalone plugin is also loaded steps aside, so the same patches are never applied
    /// twice. The standalone guids are soft dependencies, so those plugins are loaded first.
    /// </summary>
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, "0.2.0")]
    [BepInDependency("ForgeSmartToggle", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ValviVio.ForgeSmartToggle", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("InscryptionWarning", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ValviVio.InscryptionWarning", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("RerollConfirmation", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ValviVio.RerollConfirmation", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Replaced in Awake by the plugin's own logger. The initial source only keeps earlier uses
        /// from finding a null.
        /// </summary>
        internal static ManualLogSource Logger = new ManualLogSource(MyPluginInfo.PLUGIN_GUID);

        private const float ConfigPollSeconds = 1f;
        private DateTime configWriteTime;
        private float nextConfigPoll;

        private Harmony harmony;

        public void Awake()
        {
            Logger = base.Logger;
            // Patches are owned under the plugin's guid, so all of them are applied under one
            // Harmony id.
            harmony = new Harmony(Info.Metadata.GUID);

            Feature("ForgeSmartToggle", "ForgeSmartToggle", () => ForgeSmartToggle.HybridForgePatch.Init(Config));
            Feature("InscryptionWarning", "InscryptionWarning", () => InscryptionWarning.MapHintPatch.Init(Config));
            Feature("RerollConfirmation", "RerollConfirmation", () => RerollConfirmation.RerollGoldThreshold.Init(Config));
            Feature("JudgesScales", null, () => JudgesScales.JudgesScalesHandSelection.Init(Config));
            Feature("TitanTransitions", null, () => TitanTransitions.TitanTransitions.Init(Config));
            Feature("GreedBlights", null, () => GreedBlights.GreedBlightAura.Init(Config));
            Feature("DeckColumns", null, () => DeckColumns.DeckColumns.Init(Config));
            Feature("PyretapCost", null, () => PyretapCost.PyretapCost.Init(Config));

            // Read only after every feature has bound its entries. Binding can write the file, and
            // an earlier baseline would make the first poll reload it.
            configWriteTime = ReadConfigWriteTime();
            Logger.LogInfo($"Plugin {Info.Metadata.GUID} is loaded!");
        }

        /// <summary>
        /// Registers a feature's config entries and applies the patches in its namespace. A feature whose
        /// standalone plugin is loaded steps aside: that plugin already carries the same patches.
        /// </summary>
        private void Feature(string name, string standaloneGuid, Action init)
        {
            // Init runs before the standalone check, so the config entries exist even when the
            // feature steps aside, and code reading them never sees null.
            init();

            if (standaloneGuid != null && IsLoaded(standaloneGuid))
            {
                Logger.LogInfo($"{name}: off, the {standaloneGuid} plugin is loaded and provides it.");
                return;
            }

            // Patches are found by namespace, e.g. "UITweaks.TitanTransitions". A patch class
            // outside its feature's namespace is never applied.
            string sectionNamespace = nameof(UITweaks) + "." + name;
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                if (type.Namespace == sectionNamespace)
                {
                    harmony.PatchAll(type);
                }
            }
        }

        /// <summary>
        /// True when the feature's standalone plugin is loaded, under its bare or its prefixed guid.
        /// </summary>
        private static bool IsLoaded(string standaloneGuid) =>
            Chainloader.PluginInfos.ContainsKey(standaloneGuid) ||
            Chainloader.PluginInfos.ContainsKey("ValviVio." + standaloneGuid);

        public void Update()
        {
            PollConfig();
            // Runs every frame; the poll limits itself, and the button check returns at once when
            // no pick is under way.
            JudgesScales.JudgesScalesHandSelection.KeepDiscardButtonSelected();
        }

        /// <summary>
        /// Reloads the config when the file's write time has changed, checked at most once per ConfigPollSeconds.
        /// </summary>
        private void PollConfig()
        {
            // Real time ignores Time.timeScale, so polling goes on while the game is paused.
            if (Time.realtimeSinceStartup < nextConfigPoll)
            {
                return;
            }
            nextConfigPoll = Time.realtimeSinceStartup + ConfigPollSeconds;

            DateTime now = ReadConfigWriteTime();
            if (now == configWriteTime)
            {
                return;
            }
            // Stored before reloading, so a file that fails to reload is not retried every second
            // but only after its next change.
            configWriteTime = now;

            try
            {
                Config.Reload();
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Could not reload the config file: {e.Message}");
                return;
            }
            // Read again because the reload or its SettingChanged handlers may write the file, and
            // that write must not count as a new change.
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
                Logger.LogDebug($"Could not stat the config file: {e.Message}");
                // An unreadable file counts as unchanged. At Awake there is no earlier time, so
                // the default DateTime is returned.
                return configWriteTime;
            }
        }
    }
}
