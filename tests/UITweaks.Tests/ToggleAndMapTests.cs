/*
 * Checks that plugin settings change how the forge toggle cycles on click and whether an
 * Inscryption map node's hint carries a warning. Each fixture.Set call is scoped to its using
 * block, so a setting applies only to the assertions inside that block.
 */
using UnityEngine;
using Xunit;

namespace UITweaks.Tests;

[Collection("Plugin")]
public class ToggleAndMapTests(PluginFixture fixture)
{
    /// <summary>The forge toggle's states after three clicks from Normal.</summary>
    private static ForgeToggle.State[] ThreeClicks()
    {
        // A new toggle is built on every call, so each sequence starts from the same initial
        // state.
        ForgeToggle toggle = new GameObject("Forge").AddComponent<ForgeToggle>();
        var states = new ForgeToggle.State[3];
        for (int i = 0; i < 3; i++)
        {
            toggle.OnClick();
            states[i] = toggle.state;
        }
        return states;
    }

    [Fact]
    public void TheForgeToggleStepsInTheConfiguredOrder()
    {
        // Default cycle: Normal to Hybrid to Disabled, and the third click wraps back to Normal.
        Assert.Equal(new[] { ForgeToggle.State.Hybrid, ForgeToggle.State.Disabled, ForgeToggle.State.Normal }, ThreeClicks());
        using (fixture.Set("ForgeSmartToggle", "ToggleOrder", "NormalDisabledHybrid"))
        {
            Assert.Equal(new[] { ForgeToggle.State.Disabled, ForgeToggle.State.Hybrid, ForgeToggle.State.Normal }, ThreeClicks());
        }
        using (fixture.Set("ForgeSmartToggle", "Enabled", "false"))
        {
            // With the smart toggle disabled, clicks are expected to go Disabled then Hybrid.
            Assert.Equal(new[] { ForgeToggle.State.Disabled, ForgeToggle.State.Hybrid, ForgeToggle.State.Normal }, ThreeClicks());
        }
    }

    private const string Warning = "\n<color=#FF3B3B>Warning: this node holds the Inscryption event.</color>";

    private static string Hint(string asset)
    {
        MapNodeUI node = new GameObject("Node").AddComponent<MapNodeUI>();
        node.mapNodeData = new MapNodeData { name = asset, hint = "An event." };
        node.RefreshHint();
        // The second refresh checks that the warning is not appended twice.
        node.RefreshHint();
        return node.hintLabel.text;
    }

    [Fact]
    public void AnInscryptionNodesHintCarriesTheWarning()
    {
        Assert.Equal("An event." + Warning, Hint("StoryEventInscryption"));
        // Only the Inscryption asset gets the warning.
        Assert.Equal("An event.", Hint("StoryEventMerchant"));
        using (fixture.Set("InscryptionWarning", "Enabled", "false"))
        {
            Assert.Equal("An event.", Hint("StoryEventInscryption"));
        }
    }
}
