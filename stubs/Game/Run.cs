// Stand-in for the game's managers, relics, save state, screens and shop: only the members UITweaks names,
// each doing the plainest version of its own job. Fields are public so tests can set the state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public interface ICoreGameManagers
{
    CardManager GetCardManager();
    AllGameData GetAllGameData();
}

public class AllGameManagers : ICoreGameManagers
{
    public static AllGameManagers Instance;

    public SaveManager saveManager;
    public CardManager cardManager;
    public ReplayManager replayManager;
    public TimeScaleManager timeScaleManager;
    public AllGameData allGameData = new();

    public SaveManager GetSaveManager() => saveManager;
    public ICoreGameManagers GetCoreManagers() => this;
    public ReplayManager GetReplayManager() => replayManager;
    public TimeScaleManager GetTimeScaleManager() => timeScaleManager;
    public CardManager GetCardManager() => cardManager;
    public AllGameData GetAllGameData() => allGameData;
}

public class AllGameData
{
    public BalanceData balanceData = new();

    public BalanceData GetBalanceData() => balanceData;
}

public class BalanceData
{
    public class AnimationTimingData
    {
        public float cardDrawAnimationDuration = 0.25f;
    }

    public AnimationTimingData animationTimingData = new();

    public AnimationTimingData GetAnimationTimingData() => animationTimingData;
}

public class RelicEffectBase { }
public class RelicEffectAddGoldOnPyreDamage : RelicEffectBase { }

public class RelicEffectPayCardCostWithPyreHealth : RelicEffectBase
{
    public int healthCostScale = 1;
}

/// <summary>Judge's Scales: after the opening draw, the player discards cards one at a time, drawing one for each,
/// until done.</summary>
public class RelicEffectChooseDiscardsDrawReplacementsOnPostOpeningDraw : RelicEffectBase
{
    public IEnumerator ApplyEffectOnPostOpeningDraw(ICoreGameManagers coreGameManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        bool discarded = true;
        while (discarded)
        {
            discarded = false;
            yield return cardManager.SelectCardFromHand(new HandSelectionUI.Params
            {
                overrideActionKey = "ScreenDeck_Discard_Action",
                overrideCancelKey = "ScreenDeck_DiscardComplete_Action",
                allowShowCancel = true,
                cardChosenCallback = (card, manager) =>
                {
                    discarded = true;
                    return DiscardAndDraw(card, manager);
                },
            });
        }
    }

    private static IEnumerator DiscardAndDraw(CardState card, CardManager cardManager)
    {
        yield return cardManager.DiscardCard(new CardManager.DiscardCardParams { discardCard = card });
        cardManager.DrawCards(1, null, CardType.None, -1);
    }
}

public class RelicState
{
    public string assetName;
    public List<RelicEffectBase> effects = new();

    public string GetAssetName() => assetName;
    public bool HasEffectOfType<T>() => effects.OfType<T>().Any();
}

public class RelicManager
{
    public SaveManager saveManager;
    public int departEffectsApplied;

    /// <summary>True while a relic lets cards be paid for without Ember.</summary>
    public bool HasPayCardCostWithoutEmberRelicEffect(CardState card, CharacterState character, bool isPlaying,
        ICoreGameManagers coreGameManagers) => GetRelicEffect<RelicEffectPayCardCostWithPyreHealth>() != null;

    public T GetRelicEffect<T>() where T : RelicEffectBase =>
        saveManager.GetAllRelics().SelectMany(relic => relic.effects).OfType<T>().FirstOrDefault();

    public void ApplyDepartDestinationRelicEffects() => departEffectsApplied++;
}

public class SaveData
{
    public enum GameSequence { None, InScenario, OverarchingBattleTransition }
}

public class RunState
{
    public bool chosenToFightTfb;

    public bool HasChosenToFightTfb() => chosenToFightTfb;
}

public class SaveManager
{
    public enum VictorySectionState { None, BeforeTitanFalls, SectionAfterTitanFalls }
    public enum VictoryType { None, Standard, PostTitanCompletion }

    public int gold;
    public List<RelicState> relics = new();
    public RunState runState = new();
    public VictorySectionState victorySectionState;
    public VictoryType victoryType;
    public SaveData.GameSequence gameSequence;
    public int scenariosLoaded;

    public int GetGold() => gold;
    public bool CanAfford(int cost) => gold >= cost;
    public List<RelicState> GetAllRelics() => relics;
    public RunState GetRunState() => runState;
    public VictorySectionState GetVictorySectionState() => victorySectionState;
    public VictoryType GetVictoryTypeAfterGameOver() => victoryType;
    public void SetGameSequence(SaveData.GameSequence sequence, bool save) => gameSequence = sequence;
    public void LoadScenario() => scenariosLoaded++;
}

public class GameStateManager
{
    public enum EndGameReason { Defeated, Victorious, Abandoned }

    public EndGameReason? endGameReason;

    public void EndGame(EndGameReason reason) => endGameReason = reason;
}

public class TimeScaleManager
{
    public void RefreshTimeScale() => Time.timeScale = 1f;
}

public class CharacterState
{
    public bool trueFinalBoss;

    public bool IsTrueFinalBoss() => trueFinalBoss;
}

public class CombatManager
{
    public bool inCombat;
    public CharacterState killCamTarget;

    public void StartCombat() => inCombat = true;
    public void ShowKillCam(CharacterState killedCharacter) => killCamTarget = killedCharacter;
}

/// <summary>The hero side's sequences, each a coroutine that takes a frame.</summary>
public class HeroManager
{
    public bool IsTrueFinalBoss { get; set; }

    public IEnumerator BeginInitialSpawn()
    {
        yield return null;
    }

    public IEnumerator DoTrueFinalBossSpawning()
    {
        yield return null;
    }

    public IEnumerator PerformHellforgedBossRelentlessAction()
    {
        yield return null;
    }
}

public class GameScreen
{
    public bool victoryShown;

    public void ShowVictoryUI() => victoryShown = true;
}

public class MapScreen : MonoBehaviour
{
    public SaveManager saveManager;
    public RelicManager relicManager;
    public GameStateManager gameStateManager;

    public void TransitionOutOfBattle() => Initialize();

    public void Initialize() => gameObject.SetActive(true);
}

public class StoryEventData : ScriptableObject
{
    public string KnotName { get; set; }
}

public class StoryEventScreen
{
    public StoryEventData storyContent;
    public SaveManager saveManager;
    public bool closingPageShown;
    public bool left;
    public bool returnedToMap;

    public void OnStoryFinished() => closingPageShown = true;

    private void Leave() => left = true;

    private void ReturnToMap() => returnedToMap = true;
}

public class DeckScreen
{
    public enum Mode { ShowDeck, DeckCustomise }

    public class CardInfo
    {
        public CardUI cardUI;
    }

    public Mode mode;
    public GridLayoutGroup cardGrid = new GameObject("Card grid").AddComponent<GridLayoutGroup>();
    public List<CardInfo> cardInfos = new();

    public void RefreshMode() => cardGrid.constraintCount = 4;

    /// <summary>The last card of each four-card row shows its tooltip on the left.</summary>
    public void UpdateCardTooltipSides()
    {
        for (int i = 0; i < cardInfos.Count; i++)
        {
            cardInfos[i].cardUI?.SetTooltipSide(i % 4 == 3 ? TooltipSide.Left : TooltipSide.Right);
        }
    }
}

public class ForgeToggle : MonoBehaviour
{
    public enum State { Normal, Hybrid, Disabled }

    public State state;

    public void OnClick() => state = state switch
    {
        State.Normal => State.Disabled,
        State.Disabled => State.Hybrid,
        _ => State.Normal,
    };
}

public class MapNodeData : ScriptableObject
{
    public string hint;
}

public class MapNodeUI : MonoBehaviour
{
    public MapNodeData mapNodeData;
    public TMP_Text hintLabel;

    private void Awake() => hintLabel = CardUI.Child("Hint", transform).AddComponent<TextMeshProUGUI>();

    public void RefreshHint() => hintLabel.text = mapNodeData.hint;
}

public class RewardData : ScriptableObject { }
public class RerollMerchantRewardData : RewardData { }
public class MerchantData : ScriptableObject { }

public class MerchantGoodState
{
    public RewardData RewardData { get; set; }
    public int cost;

    public int GetCost(MerchantData merchantData) => cost;
}

public class MerchantGoodUIBase : MonoBehaviour
{
    public MerchantGoodState GoodState { get; set; }
    public MerchantData merchantData;
    public BuyButton buyButton;

    public bool Affordable => AllGameManagers.Instance.GetSaveManager().CanAfford(GoodState.GetCost(merchantData));

    private void Awake() => buyButton = CardUI.Child("Buy", transform).AddComponent<BuyButton>();
}

public class BuyButton : MonoBehaviour
{
    public TMP_Text label;
    public int cost;

    private void Awake() => label = CardUI.Child("Label", transform).AddComponent<TextMeshProUGUI>();

    /// <summary>Shows the cost of the good it buys.</summary>
    public void Refresh()
    {
        MerchantGoodUIBase goodUI = GetComponentInParent<MerchantGoodUIBase>();
        cost = goodUI.GoodState.GetCost(goodUI.merchantData);
        label.text = cost.ToString();
    }
}

public class Dialog
{
    public enum Anchor { Center, Top }

    public string text;
    public Action onConfirm;
    public Action onCancel;
}

public class ScreenManager
{
    public Dialog dialog;

    /// <summary>The dialog stays up until the player answers it.</summary>
    public void ShowConfirmationDialog(string text, Action onConfirm, Action onCancel, Dialog.Anchor anchor, bool blockInput) =>
        dialog = new Dialog { text = text, onConfirm = onConfirm, onCancel = onCancel };

    public void AnswerDialog(bool confirmed)
    {
        Dialog answered = dialog;
        dialog = null;
        (confirmed ? answered.onConfirm : answered.onCancel)?.Invoke();
    }
}

public class MerchantScreen
{
    public SaveManager saveManager;
    public MerchantData sourceMerchantData;
    public ScreenManager screenManager;
    public int rerolls;

    /// <summary>Pays the good's cost from the gold; a reroll rerolls the shop.</summary>
    private void TryPurchase(MerchantGoodUIBase goodUI)
    {
        int cost = goodUI.GoodState.GetCost(sourceMerchantData);
        if (!saveManager.CanAfford(cost))
        {
            return;
        }
        saveManager.gold -= cost;
        if (goodUI.GoodState.RewardData is RerollMerchantRewardData)
        {
            rerolls++;
        }
    }
}
