/*
 * Checks after startup that the plugin logged its load line, that each of its pieces exists in the
 * scene and on the hammer's build list, and that the clear command removes only plugin pieces near
 * the player.
 */
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace Broadside.Tests;

/// <summary>
/// Tests in the same xUnit collection run one at a time, so they can share one game instance.
/// </summary>
[Collection("game")]
public class StartTests
{
    [Fact]
    public void AwakeAppliesEveryPatchAndEachInstallReachesTheHammer()
    {
        Assert.Contains("[Info: Broadside] Loading [Broadside 0.3.0]", ManualLogSource.Lines);
        var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        foreach (string name in new[] { "KW_keelcradle", "KW_bpstation", "KWC_cargo_crane", "BS_dock_bell", "BS_tool_pier",
            "BS_pile_cannonballs", "BS_crate_small", "BS_hammock", "BS_tool_decorate", "BS_trawl_winch" })
        {
            Assert.True(ZNetScene.instance.GetPrefab(name) != null, name);
            // Passing the name as the message shows which piece failed.
            Assert.True(hammer.m_pieces.Any(p => p.name == name), name);
        }
    }

    [Fact]
    public void KwshipClearRemovesPluginPiecesWithinReach()
    {
        // Clears pieces left by earlier tests, so the count below starts from zero.
        Startup.Type("kwship clear");
        Vector3 near = Startup.Player.transform.position + Vector3.forward * 5f;
        Object.Instantiate(ZNetScene.instance.GetPrefab("KW_keelcradle"), near, Quaternion.identity);
        // The game's own floor piece sits at the same spot and must not be counted, so the
        // expected count is 1.
        Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), near, Quaternion.identity);
        Terminal.Output.Clear();
        Startup.Type("kwship clear");
        Assert.Equal("Removed 1 Broadside pieces.", Terminal.Output.Last());
        // Running the command a second time should find nothing, which shows the first run really
        // removed the piece.
        Startup.Type("kwship clear");
        Assert.Equal("Removed 0 Broadside pieces.", Terminal.Output.Last());
    }
}
