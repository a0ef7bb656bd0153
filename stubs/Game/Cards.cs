// Stand-in for the game's cards, their UI, the hand, its selection and the card manager: only the members
// UITweaks names, each doing the plainest version of its own job. Fields are public so tests can set the state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ShinyShoe;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public enum CardType { None, Monster, Spell, Blight }

public enum TargetMode { Room, Pyre }

public enum TooltipSide { Left, Right }

public class CardTraitState { }
public class CardTraitInfusion : CardTraitState { }
public class CardTraitPersistent : CardTraitState { }

public class CardEffectBase { }
public class CardEffectDamage : CardEffectBase { }

public class CardEffectState
{
    public CardEffectBase effect;
    public TargetMode targetMode;

    public CardEffectBase GetCardEffect() => effect;
    public TargetMode GetTargetMode() => targetMode;
}

public class CardTriggerEffectState
{
    public List<CardEffectState> effects = new();

    public List<CardEffectState> GetCardEffectParams() => effects;
}

public class CardState
{
    public string name;
    public CardType cardType;
    public bool champion;
    public List<CardEffectState> effects = new();
    public List<CardTriggerEffectState> triggers = new();
    public List<CardTraitState> traits = new();

    public CardType GetCardType() => cardType;
    public List<CardEffectState> GetEffectStates() => effects;
    public List<CardTriggerEffectState> GetTriggers() => triggers;
    public bool HasTrait<T>() where T : CardTraitState => traits.OfType<T>().Any();
}

/// <summary>Greys its graphics with the game's tint colour, and back to white.</summary>
public class ContentTinter : MonoBehaviour
{
    public List<Graphic> graphicsToTint = new();
    public Color tintColor = Color.grey;
    public List<Graphic> overlaysToShow = new();
    public Color overlayColor = new(0f, 0f, 0f, 0.5f);
    public bool controlChildContentTinters;
    public bool dontTintColoredGraphics;

    public void Toggle(bool on)
    {
        graphicsToTint.ForEach(g => g.color = on ? tintColor : Color.white);
        overlaysToShow.ForEach(g => g.color = on ? overlayColor : Color.clear);
    }
}

public class CardUI : MonoBehaviour
{
    public enum CardUIState { InHand, InLastHand, Selection, InDeck }
    public enum EdgeHighlight { None, Valid, Invalid }

    public static readonly Sprite EmberSprite = new Sprite { name = "Ember" };

    public CardState cardState;
    public CardUIState uiState;
    public TooltipSide tooltipSide;
    public EdgeHighlight edgeHighlight;
    public ContentTinter cardFrontTinter;
    public Transform _championEdgeFXTransform;
    public TextMeshProUGUI _costLabel;

    /// <summary>The card's prefab: its front art under a tinter, the champion edge, and the cost badge
    /// (the label on the Ember drop's image, beside the Ember backing).</summary>
    private void Awake()
    {
        cardFrontTinter = Child("Card front", transform).AddComponent<ContentTinter>();
        cardFrontTinter.graphicsToTint.Add(Child("Art", cardFrontTinter.transform).AddComponent<Image>());
        _championEdgeFXTransform = Child("Champion edge", transform).transform;
        _championEdgeFXTransform.gameObject.SetActive(false);
        Transform badge = Child("Cost", transform).transform;
        Child("Ember backing", badge);
        Image ember = Child("Ember", badge).AddComponent<Image>();
        ember.sprite = EmberSprite;
        ember.rectTransform.sizeDelta = new Vector2(40f, 40f);
        _costLabel = Child("Cost label", ember.transform).AddComponent<TextMeshProUGUI>();
    }

    internal static GameObject Child(string name, Transform parent)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent);
        return child;
    }

    public CardState GetCardState() => cardState;
    public CardUIState GetUIState() => uiState;
    public void SetTooltipSide(TooltipSide side) => tooltipSide = side;

    /// <summary>The champion edge shows only on a champion card.</summary>
    public void SetEdgeFxActive(EdgeHighlight highlight, bool active)
    {
        edgeHighlight = active ? highlight : EdgeHighlight.None;
        _championEdgeFXTransform.gameObject.SetActive(cardState != null && cardState.champion);
    }

    public void UpdateCostLabel(CardState cardState, RelicManager relicManager, bool affordable, int cost)
    {
        _costLabel.SetText(cost.ToString());
        _costLabel.color = affordable ? Color.white : Color.red;
    }
}

public class GameUISelectableButton : MonoBehaviour
{
    public Action onClick;

    /// <summary>A click goes through only while the button shows.</summary>
    public bool Click()
    {
        if (!gameObject.activeInHierarchy)
        {
            return false;
        }
        onClick?.Invoke();
        return true;
    }
}

public class InputManager : MonoBehaviour
{
    public static InputManager Inst { get; private set; }

    public bool currentInputModeUsesNavigation;

    private void Awake() => Inst = this;

    public void SelectGameUIComponent(GameUISelectableButton component, bool playSound, bool scrollTo) =>
        EventSystem.current?.SetSelectedGameObject(component.gameObject);
}

public class HandUI : MonoBehaviour
{
    public List<CardUI> cardUIs = new();
    public CardUI focusedCardUI;
    public HandSelectionUI handSelectionUI;

    private void Awake()
    {
        handSelectionUI = CardUI.Child("Hand selection", transform).AddComponent<HandSelectionUI>();
        handSelectionUI.handUI = this;
    }

    public List<CardUI> GetCardUIList() => cardUIs;
    public bool IsHandSelectionActive() => handSelectionUI.open;

    /// <summary>Plays back one recorded click of a hand selection: that card, then confirm.</summary>
    public IEnumerator ReplayHandSelection(int cardIndex)
    {
        if (handSelectionUI.SelectCard(cardUIs[cardIndex]))
        {
            handSelectionUI.Finish();
        }
        yield break;
    }

    /// <summary>Redraws the card in its plain look.</summary>
    public void UpdateCardUIAtEndOfFrame(CardUI cardUI)
    {
        cardUI.cardFrontTinter.Toggle(false);
        cardUI.SetEdgeFxActive(CardUI.EdgeHighlight.None, false);
    }
}

public class HandSelectionUI : MonoBehaviour
{
    public class Params
    {
        public string descriptionKey;
        public string overrideActionKey;
        public string overrideCancelKey;
        public Func<CardState, CardManager, IEnumerator> cardChosenCallback;
        public Func<CardManager, IEnumerator> cancelledCallback;
        public Func<CardState, bool> filterCallback;
        public float instantApplyDelay;
        public bool disableIneligibleCards;
        public bool allowShowCancel;
        public CardUI.CardUIState selectionHandState;
    }

    public HandUI handUI;
    public GameUISelectableButton confirmButton;
    public TMP_Text confirmButtonLabel;
    public GameUISelectableButton cancelButton;
    public CardUI currentlySelectedCardUI;
    public Params parameters;
    public bool open;
    public CardState chosenCard;

    private void Awake()
    {
        confirmButton = CardUI.Child("Confirm", transform).AddComponent<GameUISelectableButton>();
        confirmButton.onClick = Finish;
        confirmButtonLabel = CardUI.Child("Label", confirmButton.transform).AddComponent<TextMeshProUGUI>();
        cancelButton = CardUI.Child("Cancel", transform).AddComponent<GameUISelectableButton>();
        cancelButton.onClick = () => open = false;
    }

    public void Open(Params selectionParams)
    {
        parameters = selectionParams;
        open = true;
        chosenCard = null;
        currentlySelectedCardUI = null;
        confirmButton.gameObject.SetActive(false);
        cancelButton.gameObject.SetActive(selectionParams.allowShowCancel);
        confirmButtonLabel.text = (selectionParams.overrideActionKey ?? "HandSelection_Confirm").Localize();
    }

    /// <summary>Makes the card the current one and offers the confirm button; an ineligible card is refused.</summary>
    public bool SelectCard(CardUI cardUI)
    {
        if (!open || parameters.filterCallback?.Invoke(cardUI.GetCardState()) == true)
        {
            return false;
        }
        currentlySelectedCardUI = cardUI;
        confirmButton.gameObject.SetActive(true);
        return true;
    }

    public void UnSelectCard()
    {
        currentlySelectedCardUI = null;
        confirmButton.gameObject.SetActive(false);
    }

    /// <summary>Records the current card's hand index for replays and closes with it chosen.</summary>
    public void Finish()
    {
        if (currentlySelectedCardUI != null)
        {
            AllGameManagers.Instance?.GetReplayManager()?.RecordEntry(
                new ReplayEntryHandSelectionCard(handUI.cardUIs.IndexOf(currentlySelectedCardUI)));
            chosenCard = currentlySelectedCardUI.GetCardState();
        }
        open = false;
    }

    public GameUISelectableButton GetConfirmButton() => confirmButton;
}

public class CardManager : MonoBehaviour
{
    public class DiscardCardParams
    {
        public CardState discardCard;
        public bool triggeredByCard;
        public bool wasPlayed;
    }

    public List<CardState> hand = new();
    public List<CardState> drawPile = new();
    public List<CardState> discardPile = new();
    public HandUI handUI;
    private readonly List<Action> selectCompletedCallbacks = new();

    private void Awake() => handUI = CardUI.Child("Hand", transform).AddComponent<HandUI>();

    public List<CardState> GetHand() => hand;

    public void AddSelectCardFromHandOnCompletedCallback(Action callback) => selectCompletedCallbacks.Add(callback);

    /// <summary>Opens the hand selection and waits for its answer, runs the chosen or the cancelled callback,
    /// then the completed callbacks.</summary>
    public IEnumerator SelectCardFromHand(HandSelectionUI.Params selectionParams)
    {
        HandSelectionUI selection = handUI.handSelectionUI;
        selection.Open(selectionParams);
        while (selection.open)
        {
            yield return null;
        }
        yield return selection.chosenCard != null
            ? selectionParams.cardChosenCallback?.Invoke(selection.chosenCard, this)
            : selectionParams.cancelledCallback?.Invoke(this);
        List<Action> callbacks = selectCompletedCallbacks.ToList();
        selectCompletedCallbacks.Clear();
        callbacks.ForEach(callback => callback());
    }

    public IEnumerator DiscardCard(DiscardCardParams discardParams)
    {
        if (hand.Remove(discardParams.discardCard))
        {
            discardPile.Add(discardParams.discardCard);
        }
        yield break;
    }

    public void DrawCards(int numCards, CharacterState drawSource, CardType cardTypeFilter, int maxHandSize)
    {
        // Drawing here stops as soon as the draw pile is empty and uses only numCards, ignoring
        // the draw source, type filter and hand-size limit, whereas the game shuffles the discard
        // pile back into the draw pile so it can keep drawing.
        for (int i = 0; i < numCards && drawPile.Count > 0; i++)
        {
            hand.Add(drawPile[0]);
            drawPile.RemoveAt(0);
        }
        RefreshHandCards();
    }

    /// <summary>The hand shows one card UI per card in hand, in hand order, each redrawn.</summary>
    public void RefreshHandCards(bool refreshHeldCards = true, bool forcePlayerCardsToBeSkippable = false)
    {
        handUI.cardUIs = hand.Select(card => handUI.cardUIs.Find(ui => ui.cardState == card) ?? NewCardUI(card)).ToList();
        handUI.cardUIs.ForEach(handUI.UpdateCardUIAtEndOfFrame);
    }

    private CardUI NewCardUI(CardState card)
    {
        CardUI cardUI = CardUI.Child(card.name, handUI.transform).AddComponent<CardUI>();
        cardUI.cardState = card;
        return cardUI;
    }
}

public record ReplayEntry;
public record ReplayEntryHandSelectionCard(int cardIndex) : ReplayEntry;
public record ReplayEntryHandSelectionDone : ReplayEntry;

public class ReplayManager
{
    public bool playingBack;
    public List<ReplayEntry> entries = new();

    public bool IsPlayingBackAReplay() => playingBack;

    public void RecordEntry(ReplayEntry entry)
    {
        if (!playingBack)
        {
            entries.Add(entry);
        }
    }

    public static bool TryClickButton(GameUISelectableButton button) => button != null && button.Click();
}

namespace ShinyShoe
{
    public static class LocalizationExtensions
    {
        private static readonly Dictionary<string, string> English = new()
        {
            ["HandSelection_Confirm"] = "Confirm",
            ["ScreenDeck_Select_CardEffectChooseDiscard"] = "Choose cards to discard",
            ["ScreenDeck_Discard_Action"] = "Discard",
            ["ScreenDeck_DiscardComplete_Action"] = "Done",
        };

        /// <summary>
        /// Only these four English strings are known here, and any other key comes back unchanged,
        /// whereas the game looks keys up in its full localisation tables for the player's chosen
        /// language.
        /// </summary>
        public static string Localize(this string key) => English.GetValueOrDefault(key, key);
    }
}
