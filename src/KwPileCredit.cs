using System.Collections.Generic;
using BundlePrefabs;
using UnityEngine;

namespace Broadside;

// What the piles sent back in answer to asks: counted, spent by the guns, and given to
// the captain as the items themselves once no round is open.
public static class KwPileCredit
{
    private static readonly Dictionary<string, int> held = new();
    private static readonly List<string> names = new();

    // What is held of an item, and more of it added.
    public static int Count(string name) => held.TryGetValue(name, out var n) ? n : 0;
    /// <summary>
    /// Amounts of zero or less are ignored, so every held entry stays positive.
    /// </summary>
    public static void Add(string name, int amount) { if (amount > 0) held[name] = Count(name) + amount; }

    // The guns' side: as much as is held, up to what they want, taken off the count.
    public static int Spend(string name, int amount)
    {
        var there = Count(name);
        // A negative want spends nothing. Wanting 7 with 4 held spends 4 and removes the entry.
        var spent = Mathf.Min(there, Mathf.Max(0, amount));
        if (spent == 0) return 0;
        if (spent == there) held.Remove(name);
        else held[name] = there - spent;
        return spent;
    }

    // What is left over, poured into the local player's bag stack by stack, and dropped
    // at his feet what does not fit.
    public static void Flush()
    {
        var player = Player.m_localPlayer;
        // With no living local player, the credit stays held for a later Flush.
        if (held.Count == 0 || player == null || player.IsDead()) return;

        names.Clear();
        names.AddRange(held.Keys);
        foreach (var name in names) Give(player, name, held[name]);
        held.Clear();
    }

    // Into the bag one stack at a time.
    private static void Give(Player player, string name, int amount)
    {
        var prefab = Prefab(name);
        var data = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (data == null)
        {
            Log.Warn("Broadside: " + amount + " " + name + " from an ammunition pile have no item to be given back as.");
            return;
        }

        var bag = player.GetInventory();
        while (amount > 0)
        {
            // At most one full stack, and at least 1 when the max stack size is 0. For example, 45
            // with stacks of 20 gives 20, 20 and 5.
            var stack = Mathf.Min(amount, Mathf.Max(1, data.m_itemData.m_shared.m_maxStackSize));
            // Whatever the bag cannot take is dropped just above the player.
            if (!bag.CanAddItem(prefab, stack) || !bag.AddItem(prefab, stack))
                ItemDrop.DropItem(data.m_itemData, stack, player.transform.position + Vector3.up, Quaternion.identity);
            amount -= stack;
        }
    }

    private static GameObject Prefab(string name)
    {
        foreach (var def in KwArmory.Items)
            if (KwArmWords.SharedName(def.Name) == name)
                return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(def.Name) : null;
        return null;
    }
}
