using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using ShinyShoe;
using UnityEngine;

namespace UITweaks.JudgesScales
{
    /// <summary>
    /// Replays a recorded hand selection by selecting the recorded card and
    /// then clicking the confirm button once it becomes clickable.
    /// </summary>
    [HarmonyPatch(typeof(HandUI), nameof(HandUI.ReplayHandSelection))]
    internal static class JudgesScalesReplayHandSelectionPatch
    {
        private const float ConfirmTimeoutSeconds = 2f;

        /// <summary>
        /// Replaces the game's replay with this one.
        /// </summary>
        private static bool Prefix(int cardIndex, ref System.Collections.IEnumerator __result,
            HandUI __instance, HandSelectionUI ___handSelectionUI, List<CardUI> ___cardUIs)
        {
            // Skipping the original lets this coroutine stand in for the game's replay; the caller
            // runs whatever is left in __result.
            __result = Replay(cardIndex, __instance, ___handSelectionUI, ___cardUIs);
            return false;
        }

        private static System.Collections.IEnumerator Replay(int cardIndex, HandUI handUI,
            HandSelectionUI handSelectionUI, List<CardUI> cardUIs)
        {
            // An index outside the hand or a closed overlay ends the replay without selecting
            // anything.
            if (!handUI.IsHandSelectionActive() || cardIndex < 0 || cardIndex >= cardUIs.Count)
            {
                Plugin.Logger.LogDebug(
                    $"Replay of hand selection card {cardIndex}: overlay active {handUI.IsHandSelectionActive()}, {cardUIs.Count} cards in hand; nothing to do.");
                yield break;
            }
            bool offered = handSelectionUI.SelectCard(cardUIs[cardIndex]);
            Plugin.Logger.LogDebug($"Replay of hand selection card {cardIndex}: SelectCard returned {offered}.");
            // Nothing is confirmed when the selection was refused. While the toggle patch is
            // active SelectCard always reports false, so the replay stops here.
            if (!offered) yield break;

            // Give the selection a frame before looking for the confirm button.
            yield return null;

            // Keep trying the confirm button until it accepts the click or the
            // timeout runs out.
            float started = Time.unscaledTime;
            // Unscaled time keeps the two-second limit real even when the game's time scale is
            // slowed or paused.
            while (Time.unscaledTime - started < ConfirmTimeoutSeconds)
            {
                if (ReplayManager.TryClickButton(handSelectionUI.GetConfirmButton()))
                {
                    Plugin.Logger.LogDebug(
                        $"Replay of hand selection card {cardIndex}: confirmed after {Time.unscaledTime - started:f2}s.");
                    yield break;
                }
                yield return null;
            }
            Plugin.Logger.LogWarning(
                $"Replay of hand selection card {cardIndex}: the confirm button never became clickable.");
        }
    }

    /// <summary>
    /// While active, selecting a card toggles it in the selected set instead of
    /// running the game's own selection.
    /// </summary>
    [HarmonyPatch(typeof(HandSelectionUI), nameof(HandSelectionUI.SelectCard))]
    internal static class JudgesScalesToggleCardPatch
    {
        private static bool Prefix(CardUI cardUI, ref bool __result,
            HandUI ___handUI, GameUISelectableButton ___confirmButton,
            TMPro.TMP_Text ___confirmButtonLabel, GameUISelectableButton ___cancelButton)
        {
            // When inactive, the game's own selection runs unchanged.
            if (!JudgesScalesHandSelection.Active) return true;
            JudgesScalesHandSelection.ConfirmButton = ___confirmButton;
            JudgesScalesHandSelection.Hand = ___handUI;

            // A toggle: selecting a selected card takes it back out.
            CardState card = cardUI.GetCardState();
            var selected = JudgesScalesHandSelection.Selected;
            // Remove returns false for an unselected card, which is then added instead.
            if (!selected.Remove(card))
            {
                selected.Add(card);
                // Focus moves to confirm only on adding, and only for navigation input.
                if (InputManager.Inst.currentInputModeUsesNavigation)
                    InputManager.Inst.SelectGameUIComponent(___confirmButton, true, false);
            }
            JudgesScalesHandSelection.RefreshAllLooks();
            JudgesScalesHandSelection.RefreshButtons(___confirmButton, ___confirmButtonLabel, ___cancelButton);
            __result = false;
            return false;
        }
    }

    /// <summary>Unselecting clears the selected set.</summary>
    [HarmonyPatch(typeof(HandSelectionUI), nameof(HandSelectionUI.UnSelectCard))]
    internal static class JudgesScalesUnselectAllPatch
    {
        private static void Prefix(
            GameUISelectableButton ___confirmButton, TMPro.TMP_Text ___confirmButtonLabel,
            GameUISelectableButton ___cancelButton)
        {
            // An empty set needs no refresh; the original UnSelectCard still runs afterwards
            // either way.
            if (!JudgesScalesHandSelection.Active || JudgesScalesHandSelection.Selected.Count == 0) return;
            JudgesScalesHandSelection.Selected.Clear();
            JudgesScalesHandSelection.RefreshAllLooks();
            JudgesScalesHandSelection.RefreshButtons(___confirmButton, ___confirmButtonLabel, ___cancelButton);
        }
    }

    /// <summary>
    /// On finishing, the current card is the last one in hand that is still selected.
    /// </summary>
    [HarmonyPatch(typeof(HandSelectionUI), nameof(HandSelectionUI.Finish))]
    internal static class JudgesScalesFinishPatch
    {
        private static void Prefix(ref CardUI ___currentlySelectedCardUI, HandUI ___handUI)
        {
            if (!JudgesScalesHandSelection.Active || JudgesScalesHandSelection.Selected.Count == 0) return;
            // Cards are taken in hand order; if no card in hand is still selected, this sets null.
            ___currentlySelectedCardUI = ___handUI.GetCardUIList()
                .LastOrDefault(JudgesScalesHandSelection.IsSelected);
        }
    }

    /// <summary>In-place refreshes must look selected too.</summary>
    [HarmonyPatch(typeof(HandUI), nameof(HandUI.UpdateCardUIAtEndOfFrame))]
    internal static class JudgesScalesCardLookPatch
    {
        private static void Postfix(CardUI cardUI)
        {
            // Runs after the game redraws the card so the selected look is not lost.
            if (JudgesScalesHandSelection.Active) JudgesScalesHandSelection.RefreshLook(cardUI);
        }
    }
}
