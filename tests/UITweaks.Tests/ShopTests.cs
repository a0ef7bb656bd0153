/*
 * Checks the reroll warning at the merchants. A reroll that would leave less gold than the shop's
 * minimum gets a red "!" after its price, and buying it asks first. Label and Buy each start from
 * a fresh save holding the given gold, then drive the game's own refresh or purchase path on a
 * reroll good built by Reroll.
 */
using HarmonyLib;
using Xunit;

namespace UITweaks.Tests;

[Collection("Plugin")]
public class ShopTests
{
    /// <summary>
    /// This is the mark appended to the price of a reroll that would leave too little gold.
    /// </summary>
    private const string Mark = " <color=#FF3B3B><b>!</b></color>";
    /// <summary>
    /// The shops are told apart only by their merchant names.
    /// </summary>
    private static readonly MerchantData TrinketShop = new() { name = "ArtifactMerchant" };
    private static readonly MerchantData CardShop = new() { name = "CardMerchant" };

    private static MerchantGoodUIBase Reroll(MerchantData shop, int cost)
    {
        MerchantGoodUIBase good = new UnityEngine.GameObject("Reroll").AddComponent<MerchantGoodUIBase>();
        good.merchantData = shop;
        good.GoodState = new MerchantGoodState { RewardData = new RerollMerchantRewardData(), cost = cost };
        return good;
    }

    /// <summary>The reroll button's label after the game refreshes it.</summary>
    private static string Label(MerchantData shop, int gold, int cost, bool cheaperMerchants = false)
    {
        SaveManager save = PluginFixture.Run(gold);
        if (cheaperMerchants)
        {
            // A relic with the asset name CheaperMerchants is enough to lower each shop's minimum.
            save.relics.Add(new RelicState { assetName = "CheaperMerchants" });
        }
        MerchantGoodUIBase good = Reroll(shop, cost);
        good.buyButton.Refresh();
        return good.buyButton.label.text;
    }

    [Fact]
    public void ARerollLeavingLessThanTheShopsMinimumIsMarked()
    {
        // 200 minus 75 leaves 125. That is too little at the trinket shop but enough at the card
        // shop. With 50 gold the reroll cannot be bought at all, so it is not marked.
        Assert.Equal("75" + Mark, Label(TrinketShop, 200, 75));
        Assert.Equal("75", Label(CardShop, 200, 75));
        Assert.Equal("75", Label(TrinketShop, 50, 75));
    }

    [Fact]
    public void CheaperMerchantsLowersTheMinimumRoundingHalvesToEven()
    {
        // 105 left is marked until CheaperMerchants lowers the trinket shop's minimum.
        Assert.Equal("75" + Mark, Label(TrinketShop, 180, 75));
        Assert.Equal("75", Label(TrinketShop, 180, 75, cheaperMerchants: true));
        // 90 x 0.75 = 67.5 gives 68, so 67 left is marked.
        Assert.Equal("75" + Mark, Label(CardShop, 142, 75, cheaperMerchants: true));
        Assert.Equal("75", Label(CardShop, 143, 75, cheaperMerchants: true));
    }

    private static (MerchantScreen screen, SaveManager save) Buy(MerchantData shop, int gold, int cost)
    {
        SaveManager save = PluginFixture.Run(gold);
        var screen = new MerchantScreen { saveManager = save, sourceMerchantData = shop, screenManager = new ScreenManager() };
        // TryPurchase is not public, so it is called through Harmony's Traverse.
        Traverse.Create(screen).Method("TryPurchase", Reroll(shop, cost)).GetValue();
        return (screen, save);
    }

    [Fact]
    public void BuyingSuchARerollAsksAndOnlyAYesPays()
    {
        var (screen, save) = Buy(TrinketShop, 200, 75);
        // The gold stays at 200 while the question is open.
        Assert.Equal("Rerolling will leave you with only 125 gold. Reroll anyway?", screen.screenManager.dialog.text);
        Assert.Equal(200, save.gold);
        screen.screenManager.AnswerDialog(true);
        // Answering yes lets the game's purchase go through and closes the dialog. Answering no
        // leaves both the gold and the reroll count as they were.
        Assert.Equal((125, 1), (save.gold, screen.rerolls));
        Assert.Null(screen.screenManager.dialog);

        (screen, save) = Buy(TrinketShop, 200, 75);
        screen.screenManager.AnswerDialog(false);
        Assert.Equal((200, 0), (save.gold, screen.rerolls));
    }

    [Fact]
    public void ARerollKeepingTheMinimumOrUnaffordableGoesStraightToTheGame()
    {
        var (screen, save) = Buy(CardShop, 200, 75);
        Assert.Null(screen.screenManager.dialog);
        Assert.Equal((125, 1), (save.gold, screen.rerolls));

        (screen, save) = Buy(TrinketShop, 50, 75);
        // With too little gold, the game refuses the purchase itself and no dialog opens.
        Assert.Null(screen.screenManager.dialog);
        Assert.Equal((50, 0), (save.gold, screen.rerolls));
    }
}
