/*
 * Checks the plug-in's patches on game screens. The deck grid takes the configured column count
 * and moves the tooltip to the left for the last card of each row. Blight cards that damage the
 * pyre get a champion edge while the gold-on-pyre-damage relic is held. A card cost payable only
 * with pyre health shows that health cost with its own icon. Each helper builds the game objects
 * the way the game would, calls the patched method and reports only the observable result.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace UITweaks.Tests;

[Collection("Plugin")]
public class ScreenTests(PluginFixture fixture)
{
    /// <summary>Thirteen cards in the deck view, laid out as the game does: the grid's columns and the cards whose tooltip shows left.</summary>
    private static (int columns, string left) DeckLayout(DeckScreen.Mode mode)
    {
        // Thirteen cards leave a short last row at both four and six columns.
        var deck = new DeckScreen { mode = mode };
        deck.cardInfos.AddRange(Enumerable.Range(0, 13).Select(_ =>
            new DeckScreen.CardInfo { cardUI = new GameObject("Card").AddComponent<CardUI>() }));
        deck.RefreshMode();
        deck.UpdateCardTooltipSides();
        // The tooltip sides come back as a space-separated list of card indices, such as "5 11".
        return (deck.cardGrid.constraintCount,
            string.Join(" ", Enumerable.Range(0, 13).Where(i => deck.cardInfos[i].cardUI.tooltipSide == TooltipSide.Left)));
    }

    [Fact]
    public void TheDeckGridTakesTheConfiguredColumnsAndEachRowEndsWithALeftTooltip()
    {
        // Six columns end their full rows at indices 5 and 11. Card 12 is alone in a short row and
        // is not moved left.
        Assert.Equal((6, "5 11"), DeckLayout(DeckScreen.Mode.ShowDeck));
    }

    [Fact]
    public void TheDeckGridKeepsTheGamesFourColumnsAtFourWhenDisabledAndInTheCustomiser()
    {
        // Four columns give full rows ending at 3, 7 and 11, as the game lays them out itself.
        var vanilla = (4, "3 7 11");
        // The customiser mode ignores the setting.
        Assert.Equal(vanilla, DeckLayout(DeckScreen.Mode.DeckCustomise));
        using (fixture.Set("DeckColumns", "Columns", "4"))
        {
            Assert.Equal(vanilla, DeckLayout(DeckScreen.Mode.ShowDeck));
        }
        using (fixture.Set("DeckColumns", "Enabled", "false"))
        {
            Assert.Equal(vanilla, DeckLayout(DeckScreen.Mode.ShowDeck));
        }
    }

    /// <summary>
    /// Aiming the damage at the pyre is what makes a blight count. The same damage aimed at the
    /// room does not.
    /// </summary>
    private static CardEffectState PyreDamage() => new() { effect = new CardEffectDamage(), targetMode = TargetMode.Pyre };

    /// <summary>Whether the card's champion edge shows once the game has set its edge effects.</summary>
    private static bool EdgeLit(CardState card, CardUI.CardUIState state = CardUI.CardUIState.InLastHand)
    {
        // The relic scan is cached for the frame.
        Frame.Step();
        CardUI cardUI = new GameObject("Card").AddComponent<CardUI>();
        cardUI.cardState = card;
        cardUI.uiState = state;
        // Passing no highlight leaves the champion edge to the plug-in's decision alone.
        cardUI.SetEdgeFxActive(CardUI.EdgeHighlight.None, false);
        return cardUI._championEdgeFXTransform.gameObject.activeSelf;
    }

    [Fact]
    public void ABlightThatDamagesThePyreGlowsWithTheGreedRelic()
    {
        var direct = new CardState { cardType = CardType.Blight, effects = { PyreDamage() } };
        // A pyre hit nested inside a trigger's effects also counts.
        var triggered = new CardState { cardType = CardType.Blight, triggers = { new CardTriggerEffectState { effects = { PyreDamage() } } } };

        PluginFixture.Run(0, new RelicEffectAddGoldOnPyreDamage());
        Assert.True(EdgeLit(direct));
        Assert.True(EdgeLit(triggered));
        // Only a card in the last hand lights up, not one held in hand, and only blights do.
        Assert.False(EdgeLit(direct, CardUI.CardUIState.InHand));
        Assert.False(EdgeLit(new CardState { cardType = CardType.Spell, effects = { PyreDamage() } }));
        Assert.False(EdgeLit(new CardState
        {
            cardType = CardType.Blight,
            effects = { new CardEffectState { effect = new CardEffectDamage(), targetMode = TargetMode.Room } },
        }));

        // Without the relic, the same blight stays dark.
        PluginFixture.Run(0);
        Assert.False(EdgeLit(direct));
    }

    private static (Image icon, TextMeshProUGUI label, GameObject backing) Badge(CardUI card) =>
        (card._costLabel.transform.parent.GetComponent<Image>(), card._costLabel,
            card.transform.Find("Cost").Find("Ember backing").gameObject);

    [Fact]
    public void ACardOnlyPyreHealthCanPayShowsItsHealthCostAndTheNextCardGetsTheEmberLookBack()
    {
        // A health cost scale of 2 turns a cost of 3 into 6 health.
        SaveManager save = PluginFixture.Run(0, new RelicEffectPayCardCostWithPyreHealth { healthCostScale = 2 });
        var relics = new RelicManager { saveManager = save };
        CardUI card = new GameObject("Card").AddComponent<CardUI>();
        var (icon, label, backing) = Badge(card);

        // Without a Health sprite the error is logged and the card keeps its Ember look.
        TMP_SpriteAsset sprites = TMP_Settings.defaultSpriteAsset;
        // An empty sprite asset has no "Health" sprite, which makes the feature log and give up
        // for this call.
        TMP_Settings.defaultSpriteAsset = new TMP_SpriteAsset();
        string log = fixture.Logged(() => card.UpdateCostLabel(card.cardState, relics, false, 3));
        TMP_Settings.defaultSpriteAsset = sprites;
        Assert.Contains("No \"Health\" TMP sprite", log);
        Assert.Same(CardUI.EmberSprite, icon.sprite);
        Assert.True(backing.activeSelf);

        card.UpdateCostLabel(card.cardState, relics, false, 3);
        Assert.Equal("6", label.text);
        Assert.Equal(Color.white, label.color);
        Assert.Same(sprites.spriteSheet, icon.sprite.texture);
        Assert.False(backing.activeSelf);
        // The icon moves down 6 and the label moves up 6.
        Assert.Equal(-6f, icon.rectTransform.anchoredPosition.y, 3);
        Assert.Equal(6f, label.rectTransform.anchoredPosition.y, 3);

        // With the third argument true, the cost shows unscaled as 3, the Ember icon and backing
        // come back, and both offsets return to zero.
        card.UpdateCostLabel(card.cardState, relics, true, 3);
        Assert.Equal(("3", Color.white), (label.text, label.color));
        Assert.Same(CardUI.EmberSprite, icon.sprite);
        Assert.True(backing.activeSelf);
        Assert.Equal(default, icon.rectTransform.anchoredPosition);
        Assert.Equal(default, label.rectTransform.anchoredPosition);
    }
}
