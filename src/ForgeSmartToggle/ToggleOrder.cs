namespace UITweaks.ForgeSmartToggle
{
    /// <summary>
    /// Orders in which the toggle's states are listed.
    /// </summary>
    internal enum ToggleOrder
    {
        /// <summary>
        /// The explicit values pin each order to its number, whatever order the members are listed
        /// in.
        /// </summary>
        NormalHybridDisabled = 0,
        NormalDisabledHybrid = 1,
    }
}
