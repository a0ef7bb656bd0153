using BepInEx.Configuration;
using HarmonyLib;

namespace UITweaks.InscryptionWarning
{
    /// <summary>
    /// Adds a warning to the map hint of a node that holds the Inscryption event.
    /// </summary>
    internal static class MapHintPatch
    {
        internal const string Section = "InscryptionWarning";

        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Nodes are told apart by their data's asset name.
        /// </summary>
        private const string InscryptionAssetNameMarker = "Inscryption";

        /// <summary>
        /// In the red of the reroll warning.
        /// </summary>
        private const string Warning = "\n<color=#FF3B3B>Warning: this node holds the Inscryption event.</color>";

        public static void Init(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "Warn in the map hint of a node that holds the Inscryption event.");
        }

        /// <summary>
        /// After the game has written the node's own hint, appends the warning.
        /// </summary>
        [HarmonyPatch(typeof(MapNodeUI), nameof(MapNodeUI.RefreshHint))]
        private static class HintWarning
        {
            private static void Postfix(MapNodeData ___mapNodeData, TMPro.TMP_Text ___hintLabel)
            {
                if (Enabled.Value && ___mapNodeData != null && ___mapNodeData.name.Contains(InscryptionAssetNameMarker))
                {
                    ___hintLabel.text += Warning;
                }
            }
        }
    }
}
