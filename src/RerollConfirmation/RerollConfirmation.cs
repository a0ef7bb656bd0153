/*
 * Warns before a shop reroll leaves gold below a per-shop minimum. A postfix on the reroll
 * button's refresh appends a red mark to its label, and a prefix on the merchant screen's purchase
 * holds the reroll behind a confirmation dialog, whose confirm action calls the purchase again
 * with a flag set so the prefix lets it through. Both compare gold minus cost with the same
 * threshold method, which reads config entries that Init binds. Init has to run before either
 * patch fires, because both read Enabled without a null check.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;

namespace UITweaks.RerollConfirmation
{
    /// <summary>
    /// Marks an affordable reroll button with a red ! when the reroll would drop gold below the shop's minimum.
    /// </summary>
    [HarmonyPatch(typeof(BuyButton), nameof(BuyButton.Refresh))]
    internal static class BuyButton_RerollWarning_Patch
    {
        /// <summary>
        /// TMP rich text for a bold red !, appended after the game's own label text.
        /// </summary>
        private const string WarningSuffix = " <color=#FF3B3B><b>!</b></color>";

        private static void Postfix(BuyButton __instance)
        {
            if (!RerollGoldThreshold.Enabled.Value)
            {
                return;
            }

            // The price button sits under the good's UI, which says what the good is and whether
            // it can be paid for.
            MerchantGoodUIBase goodUI = __instance.GetComponentInParent<MerchantGoodUIBase>();
            // Only affordable rerolls are marked, the same cases the confirmation dialog stops.
            if (!(goodUI?.GoodState?.RewardData is RerollMerchantRewardData) || !goodUI.Affordable)
            {
                return;
            }

            SaveManager saveManager = AllGameManagers.Instance?.GetSaveManager();
            if (saveManager == null)
            {
                return;
            }

            Traverse buyButton = Traverse.Create(__instance);
            TMP_Text label = buyButton.Field<TMP_Text>("label").Value;
            if (label == null)
            {
                return;
            }
            MerchantData merchantData = Traverse.Create(goodUI).Field<MerchantData>("merchantData").Value;
            // Read from the button itself, so the check uses the price the button shows.
            int cost = buyButton.Field<int>("cost").Value;

            // The same minimum the confirmation dialog uses.
            if (saveManager.GetGold() - cost < RerollGoldThreshold.GetMinimumGoldAfterReroll(merchantData, saveManager))
            {
                label.text += WarningSuffix;
            }
        }
    }

    /// <summary>
    /// Asks first when an affordable reroll would drop gold below the shop's minimum; the reroll goes through
    /// only once the dialog is confirmed.
    /// </summary>
    [HarmonyPatch(typeof(MerchantScreen), "TryPurchase")]
    internal static class MerchantScreen_RerollConfirmation_Patch
    {
        /// <summary>
        /// Set only while the dialog's confirm action calls TryPurchase again, so that call goes
        /// through instead of asking a second time. The finally clears it even if the purchase
        /// throws.
        /// </summary>
        private static bool suppressConfirmation;

        private static bool Prefix(MerchantScreen __instance, MerchantGoodUIBase goodUI)
        {
            if (suppressConfirmation || !RerollGoldThreshold.Enabled.Value)
            {
                return true;
            }

            if (!(goodUI?.GoodState?.RewardData is RerollMerchantRewardData))
            {
                return true;
            }

            SaveManager saveManager = Traverse.Create(__instance).Field<SaveManager>("saveManager").Value;
            MerchantData merchantData = Traverse.Create(__instance).Field<MerchantData>("sourceMerchantData").Value;
            int cost = goodUI.GoodState.GetCost(merchantData);
            // An unaffordable reroll is left to the game's own handling.
            if (!saveManager.CanAfford(cost))
            {
                return true;
            }

            int goldAfter = saveManager.GetGold() - cost;
            int minimum = RerollGoldThreshold.GetMinimumGoldAfterReroll(merchantData, saveManager);
            // Landing exactly on the minimum is allowed, so the dialog is shown only when gold
            // would fall strictly below it.
            if (goldAfter >= minimum)
            {
                return true;
            }

            // The cancel action is null, so declining leaves gold and shop unchanged.
            Traverse.Create(__instance).Field<ScreenManager>("screenManager").Value.ShowConfirmationDialog(
                string.Format("Rerolling will leave you with only {0} gold. Reroll anyway?", goldAfter),
                () =>
                {
                    suppressConfirmation = true;
                    try
                    {
                        Traverse.Create(__instance).Method("TryPurchase", goodUI).GetValue();
                    }
                    finally
                    {
                        suppressConfirmation = false;
                    }
                },
                null,
                Dialog.Anchor.Center,
                false);
            // Skips the original TryPurchase, so nothing is bought unless the dialog is confirmed.
            return false;
        }
    }

    /// <summary>
    /// The minimum gold to keep after a reroll: set per kind of shop in the config, and scaled down when the
    /// run holds the relic that makes merchants cheaper.
    /// </summary>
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

        /// <summary>
        /// The configured minimum for this shop, reduced by the discount when the run holds the cheaper
        /// merchants relic.
        /// </summary>
        public static int GetMinimumGoldAfterReroll(MerchantData merchantData, SaveManager saveManager)
        {
            // The shop kind comes from a substring of the merchant asset's name. Null merchant
            // data gets the other-shop minimum.
            int threshold = merchantData != null && merchantData.name.Contains(TrinketShopAssetNameMarker)
                ? trinketShopThreshold.Value
                : otherShopThreshold.Value;

            bool hasGuildMarker = saveManager != null &&
                saveManager.GetAllRelics().Any(relic => relic.GetAssetName() == GuildMarkerRelicAssetKey);
            // Math.Round rounds halves to even by default: 135 × 0.75 = 101.25 gives 101, and 90 ×
            // 0.75 = 67.5 gives 68.
            return hasGuildMarker ? (int)Math.Round(threshold * GuildMarkerDiscountMultiplier) : threshold;
        }
    }
}
