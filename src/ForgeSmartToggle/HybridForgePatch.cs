using BepInEx.Configuration;
using HarmonyLib;

namespace UITweaks.ForgeSmartToggle
{
    /// <summary>
    /// Steps the forge's toggle through its states in the configured order instead of the game's.
    /// </summary>
    internal static class HybridForgePatch
    {
        internal const string Section = "ForgeSmartToggle";

        internal static ConfigEntry<bool> Enabled;
        private static ConfigEntry<ToggleOrder> toggleOrder;

        /// <summary>
        /// The states of each order, indexed by the order's number.
        /// </summary>
        private static readonly ForgeToggle.State[][] Orders =
        {
            new[] { ForgeToggle.State.Normal, ForgeToggle.State.Hybrid, ForgeToggle.State.Disabled },
            new[] { ForgeToggle.State.Normal, ForgeToggle.State.Disabled, ForgeToggle.State.Hybrid },
        };

        public static void Init(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "Step the forge's toggle through its states in the order set below instead of the game's.");
            toggleOrder = config.Bind(Section, "ToggleOrder", ToggleOrder.NormalHybridDisabled,
                "The order in which a click steps the forge's toggle through Normal, Hybrid and Disabled.");
        }

        /// <summary>
        /// A click sets the state after the current one in the configured order, in place of the game's step.
        /// </summary>
        [HarmonyPatch(typeof(ForgeToggle), nameof(ForgeToggle.OnClick))]
        private static class NextState
        {
            private static bool Prefix(ref ForgeToggle.State ___state)
            {
                if (!Enabled.Value)
                {
                    return true;
                }
                ForgeToggle.State[] order = Orders[(int)toggleOrder.Value];
                // Example: in Normal, Hybrid, Disabled, a click on Disabled wraps round to Normal.
                ___state = order[(System.Array.IndexOf(order, ___state) + 1) % order.Length];
                return false;
            }
        }
    }
}
