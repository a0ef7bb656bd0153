using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace UITweaks.PyretapCost
{
    /// <summary>
    /// With Ancient Pyretap, a card in hand that Ember cannot pay for but Pyre Health can shows the Pyre Health
    /// icon and the Pyre Health it costs on its cost badge, in place of the Ember drop and Ember cost.
    /// </summary>
    internal static class PyretapCost
    {
        internal const string Section = "PyretapCost";

        internal static ConfigEntry<bool> Enabled;

        /// <summary>The TMP sprite for Pyre Health.</summary>
        private const string HealthSpriteName = "Health";

        /// <summary>Found once, then kept.</summary>
        private static Sprite healthSprite;

        internal static ConfigEntry<float> IconOffset;

        public static void Init(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "With Ancient Pyretap, show a Pyre Health cost on the cards in hand that would be paid with "
                + "Pyre Health, in place of their Ember cost.");
            IconOffset = config.Bind(Section, "IconOffset", 0.15f,
                "How far the Pyre Health icon sits below the Ember drop's place, as a fraction of its height. "
                + "The number stays where it is, so this centres it on the icon.");
        }

        /// <summary>
        /// Only a found sprite is cached. A failed lookup is retried, and its error logged, on
        /// every later call.
        /// </summary>
        private static Sprite HealthSprite()
        {
            if (healthSprite != null)
            {
                return healthSprite;
            }
            // TMP finds sprites by the hash of their name. The true lets the search go on into
            // fallback sprite assets.
            int nameHash = TMP_TextUtilities.GetSimpleHashCode(HealthSpriteName);
            TMP_SpriteAsset asset = TMP_SpriteAsset.SearchForSpriteByHashCode(TMP_Settings.defaultSpriteAsset,
                nameHash, true, out int spriteIndex);
            if (asset == null || !(asset.spriteSheet is Texture2D sheet))
            {
                Plugin.Logger.LogError(
                    $"No \"{HealthSpriteName}\" TMP sprite; Pyretap costs keep the Ember icon.");
                return null;
            }
            Glyph glyph = asset.spriteCharacterTable[spriteIndex].glyph;
            GlyphRect r = glyph.glyphRect;
            // The glyph's own sprite is preferred. Otherwise one is cut from the sheet at the
            // glyph's rect, with a centred pivot.
            healthSprite = (glyph as TMP_SpriteGlyph)?.sprite ??
                Sprite.Create(sheet, new Rect(r.x, r.y, r.width, r.height), new Vector2(0.5f, 0.5f));
            return healthSprite;
        }

        [HarmonyPatch(typeof(CardUI), nameof(CardUI.UpdateCostLabel))]
        private static class CostBadge
        {
            /// <summary>Captured before any swap: the Ember sprite and the positions the two moves start from.</summary>
            private static Sprite emberSprite;
            private static Vector2 emberPosition;
            private static Vector2 labelPosition;

            private static void Postfix(CardState cardState, RelicManager relicManager, bool affordable, int cost,
                TextMeshProUGUI ____costLabel)
            {
                // The cost label sits on the Ember drop's Image; its sibling "Ember backing" is hidden while the
                // Pyre Health icon shows.
                Image emberIcon = ____costLabel.transform.parent.GetComponent<Image>();
                Transform emberBacking = emberIcon.transform.parent.Find("Ember backing");
                // Cached before anything swaps the sprite, so it is the game's.
                if (emberSprite == null && emberIcon.sprite != healthSprite)
                {
                    emberSprite = emberIcon.sprite;
                    emberPosition = emberIcon.rectTransform.anchoredPosition;
                    labelPosition = ____costLabel.rectTransform.anchoredPosition;
                }

                // Only a card that Ember cannot pay for but Pyretap can gets the Pyre Health icon.
                int healthScale = Enabled.Value && !affordable && relicManager != null
                    ? PyreHealthScale(cardState, relicManager)
                    : 0;
                // If the sprite cannot be found, icon stays null and the card keeps its Ember
                // look.
                Sprite icon = healthScale > 0 ? HealthSprite() : null;
                emberIcon.sprite = icon ?? emberSprite;

                // The backing is hidden only while the Pyre Health icon is shown.
                emberBacking?.gameObject.SetActive(icon == null);

                // Example: offset 0.15 on an icon 40 high gives 6. The icon moves 6 down and the
                // number 6 up. A shift of 0 puts both back at the captured positions.
                float shift = icon == null ? 0f : IconOffset.Value * emberIcon.rectTransform.rect.height;
                emberIcon.rectTransform.anchoredPosition = emberPosition + Vector2.down * shift;
                ____costLabel.rectTransform.anchoredPosition = labelPosition + Vector2.up * shift;

                if (icon != null)
                {
                    // The game's unaffordable colour would otherwise stay on the label.
                    ____costLabel.color = Color.white;
                    // Example: a scale of 2 on a cost of 3 shows 6.
                    ____costLabel.SetText((healthScale * cost).ToString(), false);
                }
            }

            /// <summary>
            /// The relic's Pyre Health scale for this card: 0 when the card cannot be paid that way, 1 when the
            /// relic effect itself is not found.
            /// </summary>
            private static int PyreHealthScale(CardState card, RelicManager relicManager)
            {
                if (!(AllGameManagers.Instance?.GetCoreManagers() is { } core) ||
                    !relicManager.HasPayCardCostWithoutEmberRelicEffect(card, null, false, core))
                {
                    return 0;
                }
                RelicEffectPayCardCostWithPyreHealth relicEffect =
                    relicManager.GetRelicEffect<RelicEffectPayCardCostWithPyreHealth>();
                // Read by field name from the relic effect.
                return relicEffect != null ? Traverse.Create(relicEffect).Field<int>("healthCostScale").Value : 1;
            }
        }
    }
}
