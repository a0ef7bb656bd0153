using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ShinyShoe;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UITweaks.JudgesScales;

/// <summary>Judge's Scales discards the picked cards all at once: a click marks a card
/// where it sits in hand, tinted, and one Discard button discards every marked card and
/// draws as many. This class holds the selection, its tint and the keyboard focus on
/// the Discard button.</summary>
internal static class JudgesScalesHandSelection
{
    internal const string Section = "JudgesScales";

    /// <summary>
    /// True from the start of a selection until Reset; Retint and the per-frame focus check do
    /// nothing while it is false.
    /// </summary>
    internal static bool Active;
    /// <summary>The done button while it is up, kept selected for the keyboard; null while idle.</summary>
    internal static GameUISelectableButton ConfirmButton;
    /// <summary>The hand tray itself.</summary>
    internal static HandUI Hand;

    /// <summary>The discard cards, ticked in the order of picking.</summary>
    internal static readonly List<CardState> Selected = new();

    internal static ConfigEntry<bool> Enabled;
    // A hex string rather than a Color entry
    private static ConfigEntry<string> selectedCardTint;
    /// <summary>
    /// Null means use the game's own grey through the tinter's toggle.
    /// </summary>
    private static Color? configuredTint;
    /// <summary>The colour the cards are actually shown in, settable while picking:
    /// untinting under the old colour, tinting the same cards under the new one.</summary>
    private static Color? appliedTint;

    // Private fields of the hand, the card and the tinters
    private static readonly FieldInfo FocusedCardUI = AccessTools.Field(typeof(HandUI), "focusedCardUI");
    private static readonly FieldInfo CardFrontTinter = AccessTools.Field(typeof(CardUI), "cardFrontTinter");
    private static readonly FieldInfo GraphicsToTint = AccessTools.Field(typeof(ContentTinter), "graphicsToTint");
    private static readonly FieldInfo TintColor = AccessTools.Field(typeof(ContentTinter), "tintColor");
    private static readonly FieldInfo OverlaysToShow = AccessTools.Field(typeof(ContentTinter), "overlaysToShow");
    private static readonly FieldInfo OverlayColor = AccessTools.Field(typeof(ContentTinter), "overlayColor");
    private static readonly FieldInfo ControlChildTinters = AccessTools.Field(typeof(ContentTinter), "controlChildContentTinters");
    private static readonly FieldInfo DontTintColored = AccessTools.Field(typeof(ContentTinter), "dontTintColoredGraphics");

    public static void Init(ConfigFile config)
    {
        Enabled = config.Bind(Section, "Enabled", true,
            "Pick the cards Judge's Scales discards all at once: a click marks a card where it sits in hand, "
            + "and one Discard button discards every marked card and draws that many.");
        selectedCardTint = config.Bind(Section, "SelectedCardTint", "",
            "Colour of the cards picked for discard, as hex RRGGBB or RRGGBBAA (808080 is a mid grey). "
            + "Empty: the grey the game uses for ineligible cards. A change applies at once, even while picking.");
        // Fires for every setting in the file, so only changes in this section retint.
        config.SettingChanged += (_, args) =>
        {
            if (args.ChangedSetting.Definition.Section == Section)
            {
                Retint();
            }
        };
        Retint();
    }

    /// <summary>Infusions and Persistence cards can't be discarded.</summary>
    internal static bool CannotDiscard(CardState card)
        => card.HasTrait<CardTraitInfusion>() || card.HasTrait<CardTraitPersistent>();

    internal static bool IsSelected(CardUI cardUI)
        => cardUI != null && Selected.Contains(cardUI.GetCardState());

    /// <summary>The picked cards, by their place in the hand from the end down,
    /// so the discard loop can record higher indexes first and no record ever
    /// points at a card an earlier discard already removed.</summary>
    internal static List<(int handIndex, CardState card)> SelectedByHandIndexDescending()
    {
        var picked = new List<(int handIndex, CardState card)>();
        if (Hand == null)
        {
            return picked;
        }
        var cards = Hand.GetCardUIList();
        for (var i = cards.Count - 1; i >= 0; i--)
        {
            if (IsSelected(cards[i]))
            {
                picked.Add((i, cards[i].GetCardState()));
            }
        }
        return picked;
    }

    private static IEnumerable<CardUI> CardUIs()
    {
        if (Hand == null)
        {
            yield break;
        }
        foreach (var cardUI in Hand.GetCardUIList())
        {
            yield return cardUI;
        }
        // The focused card is yielded as well as the hand's list, so a card raised under the
        // cursor is tinted or untinted too.
        if (FocusedCardUI.GetValue(Hand) is CardUI focused)
        {
            yield return focused;
        }
    }

    internal static void Reset()
    {
        // Untinting must come before Selected.Clear, since UntintSelected finds the cards through
        // the selection.
        UntintSelected();
        Active = false;
        Selected.Clear();
        ConfirmButton = null;
        Hand = null;
    }

    /// <summary>Tint the card one way or the other, and light a picked card's edge.</summary>
    internal static void RefreshLook(CardUI cardUI)
    {
        CardState card = cardUI.GetCardState();
        // Cards that cannot be discarded keep the game's ineligible look and are never retinted.
        if (card == null || CannotDiscard(card))
        {
            return;
        }
        bool selected = Selected.Contains(card);
        Tint(cardUI, selected);
        if (selected)
        {
            // Keep the picked card's edge highlight lit
            cardUI.SetEdgeFxActive(CardUI.EdgeHighlight.Pinner, true);
        }
    }

    internal static void RefreshAllLooks()
    {
        foreach (CardUI cardUI in CardUIs())
        {
            RefreshLook(cardUI);
        }
    }

    /// <summary>The confirm button carries the count, and the cancel button steps aside once the first card is picked.</summary>
    internal static void RefreshButtons(GameUISelectableButton confirm, TMP_Text confirmLabel, GameUISelectableButton cancel)
    {
        int count = Selected.Count;
        confirm.gameObject.SetActive(count > 0);
        cancel.gameObject.SetActive(count == 0);
        // The count is shown only from two cards on: one card reads just Discard.
        confirmLabel.text = "ScreenDeck_Discard_Action".Localize() + (count > 1 ? $" ({count})" : string.Empty);
    }

    /// <summary>Pick up the tint config: while picking, the currently shown tint comes off under the
    /// OLD colour before the new one is applied, so a colour changed while picking re-tints the same
    /// cards under the new colour. An empty or unreadable value falls back to the game's grey.</summary>
    internal static void Retint()
    {
        string raw = selectedCardTint?.Value?.Trim().TrimStart('#') ?? string.Empty;
        Color? configured = null;
        if (raw.Length > 0)
        {
            if (ColorUtility.TryParseHtmlString("#" + raw, out Color color))
            {
                configured = color;
            }
            else
            {
                Plugin.Logger.LogWarning($"[Judge's Scales] SelectedCardTint '{raw}' is not a hex colour; using the game's grey.");
            }
        }
        configuredTint = configured;
        if (!Active)
        {
            return;
        }
        // Untint runs while appliedTint still holds the old colour, so graphics in the old colour
        // are recognised and reset before the new one goes on.
        UntintSelected();
        appliedTint = configuredTint;
        RefreshAllLooks();
    }

    /// <summary>Clear the tint off the currently picked cards.</summary>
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

    /// <summary>Show or clear the pick tint on one card.
    ///
    /// Without a configured colour the card's front tinter is toggled, showing the game's own grey.
    /// With one, the tinter's graphics, overlays and, where it controls them, its child tinters are
    /// coloured by hand, and cleared back to white.</summary>
    internal static void Tint(CardUI card, bool on)
    {
        if (card == null || CardFrontTinter.GetValue(card) is not ContentTinter tinter)
        {
            return;
        }
        if (on)
        {
            // Each fresh tint adopts the configured colour; untinting keeps the colour the card
            // was tinted with.
            appliedTint = configuredTint;
        }
        Color? color = appliedTint;
        if (color is not { } tint)
        {
            tinter.Toggle(on);
            return;
        }
        Apply(tinter, on ? tint : null, tint);
    }

    private static void Apply(ContentTinter tinter, Color? colour, Color previous)
    {
        var tintColor = (Color)TintColor.GetValue(tinter);
        var keepColored = (bool)DontTintColored.GetValue(tinter);
        foreach (Graphic graphic in (List<Graphic>)GraphicsToTint.GetValue(tinter))
        {
            if (graphic == null)
            {
                continue;
            }
            Color current = graphic.color;
            // With dontTintColoredGraphics set, only graphics that are white, in the previous pick
            // colour (its RGB: the graphic kept its own alpha) or in the tinter's own colour are
            // recoloured, so coloured art keeps its colour.
            if (!keepColored || current == Color.white
                || current == new Color(previous.r, previous.g, previous.b, current.a) || current == tintColor)
            {
                Color target = colour ?? Color.white;
                // The graphic's own alpha is kept; only the RGB takes the tint.
                graphic.color = new(target.r, target.g, target.b, current.a);
            }
        }
        var overlayColor = (Color)OverlayColor.GetValue(tinter);
        foreach (Graphic graphic in (List<Graphic>)OverlaysToShow.GetValue(tinter))
        {
            if (graphic != null)
            {
                // Overlays take the tinter's overlay colour while on and become fully transparent
                // when cleared.
                graphic.color = colour.HasValue ? overlayColor : Color.clear;
            }
        }
        if ((bool)ControlChildTinters.GetValue(tinter))
        {
            foreach (ContentTinter child in tinter.GetComponentsInChildren<ContentTinter>())
            {
                // GetComponentsInChildren includes the tinter itself, which would recurse forever
                // without this check.
                if (child != tinter)
                {
                    Apply(child, colour, previous);
                }
            }
        }
    }

    /// <summary>Put keyboard selection back on the done button if it was dropped.
    ///
    /// Called every frame, and only acts while cards are picked, the input mode navigates
    /// and nothing is selected, so a navigation move onto some other component still wins.</summary>
    internal static void KeepDiscardButtonSelected()
    {
        if (!Active || Selected.Count == 0 || ConfirmButton == null || !ConfirmButton.gameObject.activeInHierarchy)
        {
            return;
        }
        InputManager inputManager = InputManager.Inst;
        // A selection already made, for example by navigating to another control, is left alone.
        if (inputManager == null || !inputManager.currentInputModeUsesNavigation
            || EventSystem.current == null || EventSystem.current.currentSelectedGameObject != null)
        {
            return;
        }
        inputManager.SelectGameUIComponent(ConfirmButton);
    }
}
