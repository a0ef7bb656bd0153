/*
 * Turns on the champion edge glow for Blight cards in the last hand whose own effects or trigger
 * effects deal damage targeted at the Pyre. This happens only while the config switch is on and
 * some relic in the save has a gold-on-Pyre-damage effect. Init binds the switch and logs an error
 * if the reflected edge field was not found. The Harmony postfix on SetEdgeFxActive then does the
 * per-card checks.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UITweaks.GreedBlights
{
    /// <summary>
    /// With a relic that pays gold when the Pyre takes damage, Blights in hand
    /// that damage the Pyre show the champion's edge glow.
    /// </summary>
    internal static class GreedBlightAura
    {
        internal const string Section = "GreedBlights";
        internal static ConfigEntry<bool> Enabled = null!;

        public static void Init(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "With Fhyra's Greed (or any relic paying gold when the Pyre takes damage), give the Blights in hand that damage the Pyre a gold glow.");

            if (ChampionEdge == null)
                Plugin.Logger.LogError("CardUI._championEdgeFXTransform is gone; no Blight will glow.");
        }

        private static int checkedFrame = -1;
        private static bool greedActive;

        private static bool GreedActive()
        {
            // The relic scan runs at most once per Time.frameCount, so many cards refreshing in
            // one frame share one result; starting at -1 forces a scan on the first call.
            if (checkedFrame == Time.frameCount) return greedActive;
            checkedFrame = Time.frameCount;
            var save = AllGameManagers.Instance?.GetSaveManager();
            greedActive = save != null
                && save.GetAllRelics().Any(relic => relic.HasEffectOfType<RelicEffectAddGoldOnPyreDamage>());
            return greedActive;
        }

        internal static bool DamagesPyre(CardState card)
        {
            // Null cards and cards that are not Blights never count.
            if (card == null || card.GetCardType() != CardType.Blight) return false;
            if (card.GetEffectStates().Any(DamagesPyre)) return true;
            // Effects inside triggers count as well as the card's direct effects.
            foreach (var trigger in card.GetTriggers())
                if (trigger.GetCardEffectParams().Any(DamagesPyre)) return true;
            return false;
        }

        private static bool DamagesPyre(CardEffectState effect)
            => effect.GetCardEffect() is CardEffectDamage && effect.GetTargetMode() == TargetMode.Pyre;

        /// <summary>
        /// Resolved once by name, and null if the field is absent; Init reports that case and the
        /// postfix skips on it.
        /// </summary>
        private static readonly FieldInfo ChampionEdge = AccessTools.Field(typeof(CardUI), "_championEdgeFXTransform");

        /// <summary>The Blight's glow is applied after the game has set the edge effects.</summary>
        [HarmonyPatch(typeof(CardUI), nameof(CardUI.SetEdgeFxActive))]
        private static class GoldEdge
        {
            private static void Postfix(CardUI __instance)
            {
                if (!Enabled.Value || ChampionEdge == null || __instance.GetUIState() != CardUI.CardUIState.InLastHand) return;
                // The cheap card check runs before the relic scan.
                if (!DamagesPyre(__instance.GetCardState()) || !GreedActive()) return;
                if (ChampionEdge.GetValue(__instance) is Transform edge) edge.gameObject.SetActive(true);
            }
        }
    }
}
