using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.UI;

namespace UITweaks.DeckColumns
{
    /// <summary>
    /// Lays the deck screen's cards out in a configurable number of columns
    /// instead of the game's four, by widening the grid's constraint.
    /// </summary>
    internal static class DeckColumns
    {
        internal const string Section = "DeckColumns";
        /// <summary>
        /// At exactly four columns the patches step aside and the game's own layout and tooltip
        /// sides stand.
        /// </summary>
        private const int VanillaColumns = 4;

        internal static ConfigEntry<bool> Enabled;
        private static ConfigEntry<int> columns;

        public static void Init(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "Lay the deck screen's cards out in more columns than the game's 4.");
            // The range keeps the count at least 2, so the modulo in TooltipSides never divides by
            // zero.
            columns = config.Bind(Section, "Columns", 6,
                new ConfigDescription(
                    "How many columns of cards the deck screen shows. 6 full-size cards fill 1730 of the screen's 1920 units; 7 overflow it.",
                    new AcceptableValueRange<int>(2, 8)));

            // The static initializer below has already run before Init, so this sees the lookup's
            // result.
            if (CardInfos == null)
            {
                Plugin.Logger.LogError("DeckScreen.cardInfos is gone; tooltip sides will stay the game's.");
            }
        }

        /// <summary>
        /// Whether the patches act on the given mode: only when enabled, when
        /// the column count differs from the game's, and outside the customiser.
        /// </summary>
        private static bool Applies(DeckScreen.Mode mode) =>
            Enabled.Value && columns.Value != VanillaColumns &&
            mode != DeckScreen.Mode.DeckCustomise;

        /// <summary>
        /// After RefreshMode sets up the deck grid, widen its constraint to the
        /// configured column count.
        /// </summary>
        [HarmonyPatch(typeof(DeckScreen), nameof(DeckScreen.RefreshMode))]
        private static class ColumnCount
        {
            private static void Postfix(DeckScreen.Mode ___mode, GridLayoutGroup ___cardGrid)
            {
                if (Applies(___mode))
                {
                    ___cardGrid.constraintCount = columns.Value;
                }
            }
        }

        private static readonly FieldInfo CardInfos = AccessTools.Field(typeof(DeckScreen), "cardInfos");

        /// <summary>
        /// Recomputes each card's tooltip side for the configured column count:
        /// cards in the last column show it on the left, all others on the right.
        /// </summary>
        [HarmonyPatch(typeof(DeckScreen), nameof(DeckScreen.UpdateCardTooltipSides))]
        private static class TooltipSides
        {
            private static void Postfix(DeckScreen __instance, DeckScreen.Mode ___mode)
            {
                if (!Applies(___mode) || CardInfos == null)
                {
                    return;
                }
                // A null or differently typed value fails the pattern, leaving the game's sides in
                // place.
                if (!(CardInfos.GetValue(__instance) is List<DeckScreen.CardInfo> infos))
                {
                    return;
                }
                int n = columns.Value;
                for (int i = 0; i < infos.Count; i++)
                {
                    CardUI card = infos[i].cardUI;
                    if (card != null)
                    {
                        // With n = 6, indices 5, 11 and 17 end their rows and get Left, while
                        // every other index gets Right.
                        card.SetTooltipSide(i % n == n - 1 ? TooltipSide.Left : TooltipSide.Right);
                    }
                }
            }
        }
    }
}
