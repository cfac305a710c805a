using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// What changing a ship at sea costs, and what a piece given back puts in a hand.
    public static class KwSeaCost
    {
        /// The blueprint after minus the one before, row by row.
        public static List<(string, int)> Delta(KwBlueprint before, KwBlueprint after)
        {
            var delta = KwBpCost.Of(after);
            // Every row of before is taken off after. Example: 10 wood after, 12 before gives wood
            // -2.
            foreach (var (prefab, minus) in KwBpCost.Of(before)) KwBpCost.Add(delta, prefab, -minus);
            return delta.FindAll(c => c.Item2 != 0);
        }

        /// The cost of a set of changes, with each kind of part that owns some of them adjusting it.
        public static List<(string, int)> Of(KwSeaShip ship, KwBlueprint before, KwBlueprint after, KwSeaChanges changes)
        {
            var delta = Delta(before, after);
            foreach (KwSeaKind kind in KwSeaKinds.All)
            {
                var mine = changes.Mine(kind);
                if (mine.Empty) continue;
                string name = kind.Name;
                // Each kind adjusts the shared delta in place, in KwSeaKinds order, so a later
                // kind sees earlier ones' changes.
                KwShipBody.Step("Broadside sea cost " + name, () => kind.Cost(ship, mine, delta));
            }
            // Zero rows are dropped again, since a kind can bring a row to zero.
            return delta.FindAll(c => c.Item2 != 0);
        }

        /// What the player pays: the rows that went up.
        public static List<(string, int)> Paid(List<(string, int)> delta)
        {
            return delta.FindAll(c => c.Item2 > 0);
        }

        /// What the player is handed back: the rows that went down, counted up.
        public static List<(string, int)> Back(List<(string, int)> delta)
        {
            // Negated so amounts handed back are positive.
            return delta.FindAll(c => c.Item2 < 0).ConvertAll(c => (c.Item1, -c.Item2));
        }

        public static void Write(ZPackage pkg, List<(string, int)> delta)
        {
            pkg.Write(delta.Count);
            foreach (var (prefab, amount) in delta)
            {
                pkg.Write(prefab);
                pkg.Write(amount);
            }
        }

        public static List<(string, int)> Read(ZPackage pkg)
        {
            var list = new List<(string, int)>();
            int count = pkg.ReadInt();
            // Read stops at 128 rows; a longer list leaves the rest unread in the package.
            for (int i = 0; i < count && i < 128; i++) list.Add((pkg.ReadString(), pkg.ReadInt()));
            return list;
        }

        /// Handing back items, a stack at a time, dropping what will not fit.
        public static void Give(Player player, List<(string, int)> items)
        {
            foreach (var (prefab, amount) in items)
            {
                GameObject itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                var drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                // Names with no item prefab are skipped, and nothing is given for them.
                if (drop != null) Give(player, itemPrefab, drop, amount);
            }
        }

        static void Give(Player player, GameObject prefab, ItemDrop drop, int amount)
        {
            // At least 1 so a zero stack size can't loop forever.
            int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            for (int left = amount; left > 0;)
            {
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = Mathf.Min(left, stack);
                if (!player.GetInventory().AddItem(item))
                {
                    // A stack that won't fit is dropped just ahead of the player, above the feet.
                    ItemDrop.DropItem(item, 0, player.transform.position + player.transform.forward * 0.6f + Vector3.up, Quaternion.identity);
                }
                // Example: 120 with stack 50 gives 50, 50, 20.
                left -= stack;
            }
        }
    }
}
