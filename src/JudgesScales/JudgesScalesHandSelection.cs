using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ShinyShoe;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UITweaks.JudgesScales
{
    /// <summary>
    /// Picks the cards Judge's Scales discards all at once: marked in hand by a click, every marked card
    /// discarded under one Discard button.
    /// </summary>
    internal static class JudgesScalesHandSelection
    {
        internal const string Section = "JudgesScales";

        /// <summary>
        /// True only while a Judge's Scales pick is under way. Update and Retint do nothing
        /// otherwise.
        /// </summary>
        internal static bool Active;
        internal static GameUISelectableButton ConfirmButton;
        internal static HandUI Hand;

        /// <summary>
        /// Parsed once per config change.
        /// </summary>
        private static Color? configuredTint;

        /// <summary>
        /// What a selected card is currently covered with. Recaptured when one is selected rather than read
        /// from the config, so a change landing mid-pick still gets its own unselected cards back.
        /// </summary>
        private static Color? appliedTint;

        internal static ConfigEntry<bool> Enabled;
        private static ConfigEntry<string> selectedCardTint;

        /// <summary>
        /// Holds card states, not their UIs. A card is matched through its state wherever its UI
        /// sits.
        /// </summary>
        internal static readonly List<CardState> Selected = new List<CardState>();

        // Private fields of the game's hand, card and tinter components.
        private static readonly FieldInfo FocusedCardUI = AccessTools.Field(typeof(HandUI), "focusedCardUI");
        private static readonly FieldInfo CardFrontTinter = AccessTools.Field(typeof(CardUI), "cardFrontTinter");
        private static readonly FieldInfo GraphicsToTint = AccessTools.Field(typeof(ContentTinter), "graphicsToTint");
        private static readonly FieldInfo TintColor = AccessTools.Field(typeof(ContentTinter), "tintColor");
        private static readonly FieldInfo OverlaysToShow = AccessTools.Field(typeof(ContentTinter), "overlaysToShow");
        private static readonly FieldInfo OverlayColor = AccessTools.Field(typeof(ContentTinter), "overlayColor");
        private static readonly FieldInfo ControlChildTinters =
            AccessTools.Field(typeof(ContentTinter), "controlChildContentTinters");
        private static readonly FieldInfo DontTintColored =
            AccessTools.Field(typeof(ContentTinter), "dontTintColoredGraphics");

        public static void Init(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "Pick the cards Judge's Scales discards all at once: a click marks a card where it sits in hand, "
                + "and one Discard button discards every marked card and draws that many.");
            selectedCardTint = config.Bind(Section, "SelectedCardTint", "",
                "Colour of the cards picked for discard, as hex RRGGBB or RRGGBBAA (808080 is a mid grey). "
                + "Empty: the grey the game uses for ineligible cards. A change applies at once, even while picking.");
            config.SettingChanged += (_, args) =>
            {
                // Only this section's settings repaint. Changes elsewhere in the file are ignored.
                if (args.ChangedSetting.Definition.Section == Section)
                {
                    Retint();
                }
            };
            // Parsed at start, so the tint is known before the first pick.
            Retint();
        }

        /// <summary>
        /// Such cards are never tinted or edge-highlighted here.
        /// </summary>
        internal static bool CannotDiscard(CardState card) => card.HasTrait<CardTraitInfusion>()
            || card.HasTrait<CardTraitPersistent>();

        internal static bool IsSelected(CardUI cardUI) =>
            cardUI != null && Selected.Contains(cardUI.GetCardState());

        /// <summary>
        /// Paired with their hand index, and highest index first, so the removals can be made in this order
        /// without a removal shifting the index of a card still to come.
        /// </summary>
        internal static List<(int index, CardState card)> SelectedByHandIndexDescending()
        {
            List<(int, CardState)> picked = new List<(int, CardState)>();
            if (Hand == null)
            {
                return picked;
            }
            List<CardUI> cardUIs = Hand.GetCardUIList();
            // Example: with picks at indices 1 and 3 of five cards, this yields 3 then 1. Removing
            // 3 first leaves 1 where it was.
            for (int i = cardUIs.Count - 1; i >= 0; i--)
            {
                if (IsSelected(cardUIs[i]))
                {
                    picked.Add((i, cardUIs[i].GetCardState()));
                }
            }
            return picked;
        }

        /// <summary>
        /// The hand's card UIs, then the focused card if there is one.
        /// </summary>
        private static IEnumerable<CardUI> CardUIs()
        {
            if (Hand == null)
            {
                yield break;
            }
            foreach (CardUI cardUI in Hand.GetCardUIList())
            {
                yield return cardUI;
            }
            if (FocusedCardUI.GetValue(Hand) is CardUI focused)
            {
                yield return focused;
            }
        }

        internal static void Reset()
        {
            // Must come before Selected and Hand are cleared, since both are needed to find the
            // tinted cards.
            UntintSelected();
            Active = false;
            Selected.Clear();
            ConfirmButton = null;
            Hand = null;
        }

        /// <summary>
        /// The look for this card right now: tinted and edge-highlighted while it is picked.
        /// </summary>
        internal static void RefreshLook(CardUI cardUI)
        {
            if (!(cardUI.GetCardState() is CardState card) || CannotDiscard(card))
            {
                return;
            }
            bool on = Selected.Contains(card);
            Tint(cardUI, on);
            // The edge is only turned on here, never off.
            if (on)
            {
                cardUI.SetEdgeFxActive(CardUI.EdgeHighlight.Valid, true);
            }
        }

        /// <summary>
        /// The focused card included.
        /// </summary>
        internal static void RefreshAllLooks()
        {
            foreach (CardUI cardUI in CardUIs())
            {
                RefreshLook(cardUI);
            }
        }

        /// <summary>
        /// Shows the Discard button, labelled with the count when more than one card is picked, once a card is
        /// picked, and the cancel button while none is.
        /// </summary>
        internal static void RefreshButtons(GameUISelectableButton confirm, TMP_Text confirmLabel,
            GameUISelectableButton cancel)
        {
            int count = Selected.Count;
            confirm.gameObject.SetActive(count > 0);
            cancel.gameObject.SetActive(count == 0);

            // Example: three picks give "Discard (3)"; one gives plain "Discard".
            confirmLabel.text = "ScreenDeck_Discard_Action".Localize() + (count > 1 ? $" ({count})" : "");
        }

        /// <summary>
        /// Parses the configured tint and, while picking, repaints the cards in it at once.
        /// </summary>
        internal static void Retint()
        {
            // A leading # is optional. Empty or unset means no custom tint.
            string hexString = selectedCardTint?.Value?.Trim().TrimStart('#') ?? "";
            Color? newTint = null;
            if (hexString.Length > 0)
            {
                if (ColorUtility.TryParseHtmlString("#" + hexString, out Color tint))
                {
                    newTint = tint;
                }
                else
                {
                    Plugin.Logger.LogWarning($"[Judge's Scales] SelectedCardTint '{hexString}' is not a hex colour; using the game's grey.");
                }
            }
            // An unparsable value also leaves this null, so the game's grey is used.
            configuredTint = newTint;

            if (!Active)
            {
                return;
            }

            // Untinted with the old colour before the new one is taken.
            UntintSelected();
            appliedTint = configuredTint;
            RefreshAllLooks();
        }

        private static void UntintSelected()
        {
            foreach (CardUI cardUI in CardUIs())
            {
                if (IsSelected(cardUI))
                {
                    Tint(cardUI, false);
                }
            }
        }

        internal static void Tint(CardUI card, bool on)
        {
            if (card == null || !(CardFrontTinter.GetValue(card) is ContentTinter tinter))
            {
                return;
            }
            if (on)
            {
                // Taken from the config at each selection, so a later untint uses the colour that
                // was actually painted.
                appliedTint = configuredTint;
            }
            // No custom tint: the game's own tinter handles it.
            if (!(appliedTint is Color color))
            {
                tinter.Toggle(on);
                return;
            }
            // The applied colour goes in as previous, so on untint graphics painted in it are
            // recognised and reset to white.
            Apply(tinter, on ? color : (Color?)null, color);
        }

        /// <summary>
        /// Tints the tinter's graphics with the colour, or back to white when it is null, keeping each
        /// graphic's alpha; shows or hides its overlays, and does the same for its child tinters when it
        /// controls them.
        /// </summary>
        private static void Apply(ContentTinter tinter, Color? colour, Color previous)
        {
            Color themeColor = (Color)TintColor.GetValue(tinter);
            bool dontTintColored = (bool)DontTintColored.GetValue(tinter);
            foreach (Graphic graphic in (List<Graphic>)GraphicsToTint.GetValue(tinter))
            {
                if (graphic == null)
                {
                    continue;
                }
                Color prior = graphic.color;
                // With dontTintColoredGraphics set, only graphics that are white, in the previous
                // tint (its RGB: the graphic kept its own alpha), or in the tinter's own colour are
                // repainted. Others keep their colour.
                if (!dontTintColored || prior == Color.white
                    || prior == new Color(previous.r, previous.g, previous.b, prior.a) || prior == themeColor)
                {
                    Color flat = colour ?? Color.white;
                    graphic.color = new Color(flat.r, flat.g, flat.b, prior.a);
                }
            }
            Color overlayTheme = (Color)OverlayColor.GetValue(tinter);
            foreach (Graphic overlay in (List<Graphic>)OverlaysToShow.GetValue(tinter))
            {
                if (overlay != null)
                {
                    // Overlays take the tinter's overlay colour while picked and are cleared
                    // otherwise.
                    overlay.color = colour != null ? overlayTheme : Color.clear;
                }
            }
            if ((bool)ControlChildTinters.GetValue(tinter))
            {
                foreach (ContentTinter child in tinter.GetComponentsInChildren<ContentTinter>())
                {
                    // GetComponentsInChildren includes the tinter itself, which would recurse
                    // forever.
                    if (child != tinter)
                    {
                        Apply(child, colour, previous);
                    }
                }
            }
        }

        /// <summary>
        /// While cards are picked and the input mode navigates, selects the Discard button whenever nothing
        /// is selected.
        /// </summary>
        internal static void KeepDiscardButtonSelected()
        {
            if (!Active || Selected.Count == 0 || ConfirmButton == null || !ConfirmButton.gameObject.activeInHierarchy)
            {
                return;
            }
            InputManager input = InputManager.Inst;
            // Pointer-driven input modes and an existing selection are left alone.
            if (input == null || !input.currentInputModeUsesNavigation || EventSystem.current == null
                || EventSystem.current.currentSelectedGameObject != null)
            {
                return;
            }
            input.SelectGameUIComponent(ConfirmButton, true, false);
        }
    }
}
