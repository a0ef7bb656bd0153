using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ShinyShoe;

namespace UITweaks.JudgesScales;

/// <summary>Replaces Judge's Scales' one-at-a-time discard with a selection of several cards,
/// discarded together on one button and drawn back as many. While a replay plays back,
/// the game's own flow stays.</summary>
[HarmonyPatch(typeof(RelicEffectChooseDiscardsDrawReplacementsOnPostOpeningDraw), "ApplyEffectOnPostOpeningDraw")]
internal static class JudgesScalesDiscardAtOncePatch
{
    private static bool Prefix(ICoreGameManagers coreGameManagers, ref IEnumerator __result)
    {
        if (!JudgesScalesHandSelection.Enabled.Value)
        {
            return true;
        }
        ReplayManager replay = AllGameManagers.Instance?.GetReplayManager();
        // Replays go through the game's own flow so the recorded one-at-a-time entries play back
        // as recorded.
        if (replay != null && replay.IsPlayingBackAReplay())
        {
            Plugin.Logger.LogDebug("Judge's Scales: a replay is playing back, leaving the discard flow to the game.");
            return true;
        }
        __result = Run(coreGameManagers);
        return false;
    }

    private static IEnumerator Run(ICoreGameManagers coreGameManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        BalanceData.AnimationTimingData timing = coreGameManagers.GetAllGameData().GetBalanceData().GetAnimationTimingData();

        // Reset first clears any selection left over, before the new one begins.
        JudgesScalesHandSelection.Reset();
        JudgesScalesHandSelection.Active = true;
        // Safety: whatever ends the selection puts the selection state back
        // (Reset is idempotent: a clean finish already did)
        cardManager.AddSelectCardFromHandOnCompletedCallback(JudgesScalesHandSelection.Reset);
        yield return cardManager.SelectCardFromHand(new HandSelectionUI.Params
        {
            descriptionKey = "ScreenDeck_Select_CardEffectChooseDiscard",
            overrideActionKey = "ScreenDeck_Discard_Action",
            overrideCancelKey = "ScreenDeck_DiscardComplete_Action",
            cardChosenCallback = DiscardSelected,
            cancelledCallback = KeepHand, // the hand stays
            filterCallback = JudgesScalesHandSelection.CannotDiscard,
            instantApplyDelay = timing.cardDrawAnimationDuration,
            disableIneligibleCards = true,
            allowShowCancel = true,
            selectionHandState = CardUI.CardUIState.Selection
        });
    }

    /// <summary>Discard the picked cards and then draw as many.
    /// They go highest hand index first, so the earlier discards do not move the cards left to go,
    /// and each card after the first is recorded as its own selection click, the way the
    /// one-at-a-time flow would have recorded it.</summary>
    private static IEnumerator DiscardSelected(CardState chosenCard, CardManager cardManager)
    {
        List<(int handIndex, CardState card)> cards = JudgesScalesHandSelection.SelectedByHandIndexDescending();
        // The list is taken before Reset, which clears Selected and drops Hand.
        JudgesScalesHandSelection.Reset();
        // Nothing picked means no discard and no draw.
        if (cards.Count == 0)
        {
            yield break;
        }

        ReplayManager replay = AllGameManagers.Instance?.GetReplayManager();
        for (var i = 0; i < cards.Count; i++)
        {
            (int handIndex, CardState card) = cards[i];
            // The first card's click is already recorded by the game's own selection
            if (i > 0)
            {
                replay?.RecordEntry(new ReplayEntryHandSelectionCard(handIndex));
            }
            yield return cardManager.DiscardCard(new CardManager.DiscardCardParams
            {
                discardCard = card,
                triggeredByCard = true,
                wasPlayed = false
            });
            // Refreshing after each discard keeps the hand layout current before the next card
            // goes.
            cardManager.RefreshHandCards(refreshHeldCards: true, forcePlayerCardsToBeSkippable: false);
        }

        // The selection is recorded as done only while the hand still holds a card it could discard
        if (cardManager.GetHand().Any(card => !JudgesScalesHandSelection.CannotDiscard(card)))
        {
            replay?.RecordEntry(new ReplayEntryHandSelectionDone());
        }

        // Draws exactly as many cards as were discarded, e.g. three picked cards give three drawn.
        cardManager.DrawCards(cards.Count, null, CardType.None, -1);
    }

    /// <summary>The cancel button: the whole effect is refused, no discard.</summary>
    private static IEnumerator KeepHand(CardManager cardManager)
    {
        JudgesScalesHandSelection.Reset();
        yield break;
    }
}
