using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace UITweaks.RerollConfirmation;

/// <summary>Warning on rerolling a shop down to a poor balance of gold.
///
/// Each shop has a minimum of gold to keep after a reroll: one for the Trinket shop,
/// recognised by its asset name, and one for the other shops. Owning the relic that
/// makes merchants cheaper takes 25% off the minimum.</summary>
internal static class RerollGoldThreshold
{
    internal const string Section = "RerollConfirmation";

    internal static ConfigEntry<bool> Enabled;
    private static ConfigEntry<int> trinketShopThreshold;
    private static ConfigEntry<int> otherShopThreshold;

    private const string TrinketShopAssetNameMarker = "ArtifactMerchant";
    private const string GuildMarkerRelicAssetKey = "CheaperMerchants";
    private const double GuildMarkerDiscountMultiplier = 0.75;

    public static void Init(ConfigFile config)
    {
        Enabled = config.Bind(Section, "Enabled", true,
            "Warn before a shop reroll drops gold below the shop's minimum: a red ! on the reroll button, then a confirmation dialog.");
        trinketShopThreshold = config.Bind(Section, "TrinketShopMinimumGold", 135,
            "Minimum gold to keep after a reroll at the Trinket (Merchant of Trinkets) shop before warning.");
        otherShopThreshold = config.Bind(Section, "OtherShopMinimumGold", 90,
            "Minimum gold to keep after a reroll at other shops (Card/Steel/Arms/Magic) before warning.");
    }

    public static int GetMinimumGoldAfterReroll(MerchantData merchantData, SaveManager saveManager)
    {
        // The asset name is matched by substring, so any merchant whose name contains the marker
        // counts as the Trinket shop.
        int threshold = (merchantData != null && merchantData.name.Contains(TrinketShopAssetNameMarker))
            ? trinketShopThreshold.Value
            : otherShopThreshold.Value;

        bool hasGuildMarker = saveManager != null
            && saveManager.GetAllRelics().Any(relic => relic.GetAssetName() == GuildMarkerRelicAssetKey);
        // Math.Round uses banker's rounding: 135 * 0.75 = 101.25 gives 101, and 90 * 0.75 = 67.5
        // gives 68.
        return hasGuildMarker ? (int)Math.Round(threshold * GuildMarkerDiscountMultiplier) : threshold;
    }
}

/// <summary>Draws the red ! on the reroll button in the shop when the
/// reroll would drop gold below the threshold. Harmony Postfix on the game's BuyButton.Refresh,
/// which runs after the button has set its own text.</summary>
[HarmonyPatch(typeof(BuyButton), nameof(BuyButton.Refresh))]
internal static class BuyButton_RerollWarning_Patch
{
    private const string WarningSuffix = " <color=#FF3B3B><b>!</b></color>";

    // ReSharper disable once UnusedMember.Local
    /// <param name="__instance">The shop's buy button, supplying the label text and cost the ! is drawn against.</param>
    private static void Postfix(BuyButton __instance)
    {
        if (!RerollGoldThreshold.Enabled.Value)
        {
            return;
        }

        var merchantGoodUI = __instance.GetComponentInParent<MerchantGoodUIBase>();
        // Only an affordable reroll gets the mark; an unaffordable one already shows the game's
        // own state.
        if (merchantGoodUI?.GoodState?.RewardData is not RerollMerchantRewardData || !merchantGoodUI.Affordable)
        {
            return;
        }

        SaveManager saveManager = AllGameManagers.Instance?.GetSaveManager();
        if (saveManager == null) return;

        var buttonTraverse = Traverse.Create(__instance);
        TMP_Text label = buttonTraverse.Field<TMP_Text>("label").Value;
        if (label == null) return;

        MerchantData merchantData = Traverse.Create(merchantGoodUI).Field<MerchantData>("merchantData").Value;

        // Despite its name this is the gold left after paying, e.g. 150 gold and a cost of 20
        // leaves 130, under a 135 Trinket minimum.
        int costAfterReroll = saveManager.GetGold() - buttonTraverse.Field<int>("cost").Value;
        if (costAfterReroll < RerollGoldThreshold.GetMinimumGoldAfterReroll(merchantData, saveManager))
        {
            // Appends to the text the game just set in Refresh, so the mark does not pile up
            // across refreshes.
            label.text += WarningSuffix;
        }
    }
}

/// <summary>Confirmation dialog when buying a reroll would leave the player with gold below the threshold.
/// Prefix on MerchantScreen.TryPurchase: an affordable reroll that would drop gold below the
/// shop's minimum is held back and asked about; when the player says yes, the purchase is
/// redone with the flag up so this prefix steps aside. Anything else keeps the game's flow.</summary>
[HarmonyPatch(typeof(MerchantScreen), nameof(MerchantScreen.TryPurchase))]
internal static class MerchantScreen_RerollConfirmation_Patch
{
    private static bool suppressConfirmation;

    private static bool Prefix(MerchantScreen __instance, MerchantGoodUIBase goodUI)
    {
        if (suppressConfirmation || !RerollGoldThreshold.Enabled.Value)
        {
            return true;
        }
        if (goodUI?.GoodState?.RewardData is not RerollMerchantRewardData)
        {
            return true;
        }

        var screenTraverse = Traverse.Create(__instance);
        SaveManager saveManager = screenTraverse.Field<SaveManager>("saveManager").Value;
        MerchantData merchantData = screenTraverse.Field<MerchantData>("sourceMerchantData").Value;

        int cost = goodUI.GoodState.GetCost(merchantData);
        // An unaffordable reroll is left to the game so it shows its own refusal.
        if (!saveManager.CanAfford(cost))
        {
            return true;
        }
        int minimumGoldAfterReroll = RerollGoldThreshold.GetMinimumGoldAfterReroll(merchantData, saveManager);
        int gold = saveManager.GetGold() - cost;

        // Equal to the minimum counts as enough; only strictly less is asked about.
        if (gold >= minimumGoldAfterReroll)
        {
            return true;
        }

        // Ask first; a yes redoes the purchase with the confirmation suppressed
        screenTraverse.Field<ScreenManager>("screenManager").Value.ShowConfirmationDialog(
            $"Rerolling will leave you with only {gold} gold. Reroll anyway?",
            () =>
            {
                // The flag covers only the synchronous re-entry into TryPurchase, and the finally
                // clears it even if the purchase throws.
                suppressConfirmation = true;
                try
                {
                    screenTraverse.Method("TryPurchase", goodUI).GetValue();
                }
                finally
                {
                    suppressConfirmation = false;
                }
            },
            null);
        // Returning false cancels this purchase; a no answer does nothing further.
        return false;
    }
}
