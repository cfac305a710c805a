using System;
using System.Collections.Generic;

namespace BuildCamera;

/// <summary>
/// Fetches the hammer the game builds with, so the game hands the camera over.
/// </summary>
internal static class CameraTool
{
    /// <summary>
    /// Puts a building tool from the player's bag in their hand
    /// </summary>
    /// <param name="player">Whoever wants it</param>
    /// <param name="accepts">Which of their tools it has to be</param>
    /// <returns>Whether the game still builds with it after that</returns>
    public static bool Hold(Player player, Func<ItemDrop.ItemData, bool> accepts)
    {
        // A tool already in hand is looked for first, so equipping never swaps away one that is
        // held.
        List<ItemDrop.ItemData> bag = player.GetInventory().GetAllItems();

        // one already in hand
        foreach (ItemDrop.ItemData item in bag)
        {
            if (IsTool(item, accepts) && player.IsItemEquiped(item))
            {
                // Holding the tool does not by itself mean the game is in build mode, so that is
                // what is returned.
                return player.InPlaceMode();
            }
        }

        // otherwise the first one that can be taken in hand
        foreach (ItemDrop.ItemData item in bag)
        {
            // When EquipItem refuses, the next accepted tool is tried.
            if (IsTool(item, accepts) && player.EquipItem(item))
            {
                return player.InPlaceMode();
            }
        }

        // With no accepted tool, nothing is equipped and false is returned.
        return false;
    }

    /// <summary>
    /// Only items with build pieces ever reach the caller's test.
    /// </summary>
    private static bool IsTool(ItemDrop.ItemData item, Func<ItemDrop.ItemData, bool> accepts) =>
        item.m_shared.m_buildPieces != null && accepts(item);
}
