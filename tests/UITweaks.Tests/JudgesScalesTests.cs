/*
 * Checks the Judge's Scales discard choice as the plug-in reshapes it. Deal builds a fresh card
 * manager and hand, and Open starts the relic's post-opening-draw coroutine, which stops with the
 * hand selection open. Each test then picks cards through the selection UI and reads the button
 * states and the card art tints. It confirms or cancels with Click, which steps one frame so that
 * the waiting coroutine resumes. After a confirm, each test checks the discard pile, the refilled
 * hand and the replay entries.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace UITweaks.Tests;

[Collection("Plugin")]
public class JudgesScalesTests(PluginFixture fixture)
{
    /// <summary>
    /// This is the tint a fresh ContentTinter carries, which the feature falls back to when the
    /// configured tint is empty or unreadable.
    /// </summary>
    private static readonly Color Grey = new ContentTinter().tintColor;

    private CardManager cards;
    private HandSelectionUI Selection => cards.handUI.handSelectionUI;
    private List<CardUI> Hand => cards.handUI.cardUIs;
    /// <summary>
    /// These are the replay manager's entries, where each picked card and the final confirm are
    /// recorded.
    /// </summary>
    private List<ReplayEntry> Replay => AllGameManagers.Instance.GetReplayManager().entries;

    private static CardState Card(string name, params CardTraitState[] traits) => new() { name = name, traits = traits.ToList() };

    /// <summary>A hand of five, five more to draw, and Judge's Scales' effect after the opening draw.</summary>
    private void OpenDiscard(params CardState[] hand)
    {
        Deal(hand);
        Open();
    }

    private void Deal(params CardState[] hand)
    {
        PluginFixture.Run();
        cards = new GameObject("Cards").AddComponent<CardManager>();
        // The manager is registered globally so that the relic effect, which only receives
        // AllGameManagers, finds this hand.
        AllGameManagers.Instance.cardManager = cards;
        // An empty argument list gives five plain cards named "hand 0" to "hand 4". The draw pile
        // always holds "draw 0" to "draw 4", so refills are easy to name.
        cards.hand.AddRange(hand.Length > 0 ? hand : Enumerable.Range(0, 5).Select(i => Card($"hand {i}")));
        cards.drawPile.AddRange(Enumerable.Range(0, 5).Select(i => Card($"draw {i}")));
        cards.RefreshHandCards();
    }

    private void Open()
    {
        // StartCoroutine runs the effect up to its first yield, so the selection must already be
        // open when this call returns.
        cards.StartCoroutine(new RelicEffectChooseDiscardsDrawReplacementsOnPostOpeningDraw()
            .ApplyEffectOnPostOpeningDraw(AllGameManagers.Instance));
        Assert.True(Selection.open);
    }

    private void Click(GameUISelectableButton button)
    {
        // TryClickButton must accept the click. The following frame lets the effect's coroutine
        // react to it.
        Assert.True(ReplayManager.TryClickButton(button));
        Frame.Step();
    }

    /// <summary>
    /// The first tinted graphic stands for the card's art colour.
    /// </summary>
    private static Color Art(CardUI card) => card.cardFrontTinter.graphicsToTint[0].color;

    private (bool confirm, string label, bool cancel) Buttons() =>
        (Selection.confirmButton.gameObject.activeSelf, Selection.confirmButtonLabel.text, Selection.cancelButton.gameObject.activeSelf);

    [Fact]
    public void PickedCardsAreDiscardedTogetherHighestFirstAndDrawnBack()
    {
        OpenDiscard();
        List<CardState> hand = cards.hand.ToList();
        // With two cards picked, the label counts them. With one picked it reads plain "Discard",
        // and cancel is hidden while anything is picked.
        Selection.SelectCard(Hand[1]);
        Selection.SelectCard(Hand[4]);
        Assert.Equal((true, "Discard (2)", false), Buttons());
        Selection.SelectCard(Hand[4]);
        Assert.Equal((true, "Discard", false), Buttons());
        Selection.SelectCard(Hand[4]);

        Click(Selection.confirmButton);
        // Cards 4 and 1 are discarded together, highest index first. The three cards left keep
        // their order, and the two missing cards are drawn from the top of the draw pile.
        Assert.Equal(new[] { hand[4], hand[1] }, cards.discardPile);
        Assert.Equal(new ReplayEntry[] { new ReplayEntryHandSelectionCard(4), new ReplayEntryHandSelectionCard(1), new ReplayEntryHandSelectionDone() }, Replay);
        Assert.Equal(5, cards.hand.Count);
        Assert.Equal(new[] { "hand 0", "hand 2", "hand 3", "draw 0", "draw 1" }, Hand.Select(ui => ui.cardState.name));
        Assert.False(Selection.open);
    }

    [Fact]
    public void CancelWithNonePickedKeepsTheHand()
    {
        OpenDiscard();
        // With nothing picked, only cancel shows.
        Assert.Equal((false, "Discard", true), Buttons());
        Click(Selection.cancelButton);
        Assert.Equal(new[] { "hand 0", "hand 1", "hand 2", "hand 3", "hand 4" }, cards.hand.Select(card => card.name));
        Assert.Empty(cards.discardPile);
        Assert.False(Selection.open);
    }

    [Fact]
    public void WhileAReplayPlaysBackTheGamesOneAtATimeFlowRuns()
    {
        Deal();
        AllGameManagers.Instance.GetReplayManager().playingBack = true;
        Open();
        // During playback each pick goes through the game's own single-card flow. So confirming
        // discards just the last pick, "hand 3", and the selection stays open until cancelled.
        Assert.True(Selection.SelectCard(Hand[2]));
        Assert.True(Selection.SelectCard(Hand[3]));
        Click(Selection.confirmButton);
        Assert.Equal(new[] { "hand 3" }, cards.discardPile.Select(card => card.name));
        Assert.True(Selection.open);
        Click(Selection.cancelButton);
    }

    [Fact]
    public void PersistentAndInfusionCardsAreNeverTintedAndLeaveNoDoneEntry()
    {
        OpenDiscard(Card("persistent", new CardTraitPersistent()), Card("infusion", new CardTraitInfusion()), Card("plain"));
        Selection.SelectCard(Hand[0]);
        Selection.SelectCard(Hand[2]);
        // The persistent card keeps white art while the plain card takes the grey. Only the two
        // cards that were not tinted are recorded.
        Assert.Equal((Color.white, Grey), (Art(Hand[0]), Art(Hand[2])));
        Click(Selection.confirmButton);
        Assert.Equal(new ReplayEntry[] { new ReplayEntryHandSelectionCard(2), new ReplayEntryHandSelectionCard(0) }, Replay);
    }

    [Fact]
    public void PickedCardsTakeTheConfiguredTintKeepingAlphaAndRepaintOnAChange()
    {
        using (fixture.Set("JudgesScales", "SelectedCardTint", "FF0000"))
        {
            OpenDiscard();
            // The art is given half alpha first, to show that the tint replaces only the colour
            // channels.
            Hand[1].cardFrontTinter.graphicsToTint[0].color = new Color(1f, 1f, 1f, 0.5f);
            Selection.SelectCard(Hand[1]);
            // "FF0000" is accepted without a leading '#'.
            Assert.Equal(new Color(1f, 0f, 0f, 0.5f), Art(Hand[1]));

            using (fixture.Set("JudgesScales", "SelectedCardTint", "#00FF00"))
            {
                // Changing the setting repaints a card that is already picked. Unpicking it then
                // restores the colour it had before, alpha included.
                Assert.Equal(new Color(0f, 1f, 0f, 0.5f), Art(Hand[1]));
                Selection.SelectCard(Hand[1]);
                Assert.Equal(new Color(1f, 1f, 1f, 0.5f), Art(Hand[1]));
            }
        }
        using (fixture.Set("JudgesScales", "SelectedCardTint", "FF000080"))
        {
            Hand[2].cardFrontTinter.dontTintColoredGraphics = true;
            Selection.SelectCard(Hand[2]);
            // With dontTintColoredGraphics set, the card still takes the tint, but its alpha stays
            // at 1 rather than taking the 80 from the setting.
            Assert.Equal(Color.red, Art(Hand[2]));
            Selection.SelectCard(Hand[2]);
            Assert.Equal(Color.white, Art(Hand[2]));
        }
        Click(Selection.cancelButton);
    }

    [Fact]
    public void AnEmptyOrUnreadableTintFallsBackToTheGamesGrey()
    {
        OpenDiscard();
        Selection.SelectCard(Hand[0]);
        Assert.Equal(Grey, Art(Hand[0]));
        Selection.SelectCard(Hand[0]);

        string log = fixture.Logged(() =>
        {
            using (fixture.Set("JudgesScales", "SelectedCardTint", "zz"))
            {
                Selection.SelectCard(Hand[1]);
                // "zz" is not hex, so the card gets the grey and the warning below is logged.
                Assert.Equal(Grey, Art(Hand[1]));
            }
        });
        Assert.Contains("[Judge's Scales] SelectedCardTint 'zz' is not a hex colour; using the game's grey.", log);
        Selection.SelectCard(Hand[1]);
        Click(Selection.cancelButton);
    }

    [Fact]
    public void AReplayedClickSelectsThatCardAndConfirms()
    {
        OpenDiscard();
        Click(Selection.cancelButton);
        CardState chosen = null;
        // The callback stores the card the game hands over, so the replayed pick can be compared
        // to the hand.
        cards.StartCoroutine(cards.SelectCardFromHand(new HandSelectionUI.Params
        {
            cardChosenCallback = (card, _) => { chosen = card; return null; },
        }));

        // Index 9 lies beyond the five-card hand, so nothing is chosen and the selection stays
        // open.
        cards.StartCoroutine(cards.handUI.ReplayHandSelection(9));
        Frame.Step();
        Frame.Step();
        Assert.True(Selection.open);

        cards.StartCoroutine(cards.handUI.ReplayHandSelection(2));
        Frame.Step();
        Frame.Step();
        Assert.Same(cards.hand[2], chosen);
    }

    [Fact]
    public void WithNavigationTheDiscardButtonGetsTheSelectionBack()
    {
        InputManager.Inst.currentInputModeUsesNavigation = true;
        try
        {
            OpenDiscard();
            Selection.SelectCard(Hand[0]);
            // Clearing the selection, as a mouse click on empty space would, must make the next
            // frame hand focus to the discard button.
            EventSystem.current.SetSelectedGameObject(null);
            Frame.Step();
            Assert.Same(Selection.confirmButton.gameObject, EventSystem.current.currentSelectedGameObject);

            var elsewhere = new GameObject("Elsewhere");
            EventSystem.current.SetSelectedGameObject(elsewhere);
            Frame.Step();
            // Once something else holds the selection, it is left alone.
            Assert.Same(elsewhere, EventSystem.current.currentSelectedGameObject);
        }
        finally
        {
            InputManager.Inst.currentInputModeUsesNavigation = false;
        }
    }
}
