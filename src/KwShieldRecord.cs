using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The record of shields hung on a rail's hooks, and of the
    /// shield an item is.
    /// </summary>
    public static class KwShieldRecord
    {
        /// <summary>The save key the hung shields are kept under.</summary>
        public const string Key = "kw_shields";

        /// <summary>Reads <c>"slot:shield,slot:shield"</c>; entries
        /// that do not read are skipped.</summary>
        public static Dictionary<int, string> Read(string text)
        {
            // A later duplicate of a slot overwrites an earlier one.
            var hung = new Dictionary<int, string>();
            foreach (string entry in (text ?? "").Split(
                new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = entry.IndexOf(':');
                // A colon at index 0, a slot that does not parse, or an empty value all skip the
                // entry.
                if (colon > 0 && int.TryParse(entry.Substring(0, colon),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot)
                    && colon + 1 < entry.Length)
                    hung[slot] = entry.Substring(colon + 1);
            }
            return hung;
        }

        /// <summary>Writes the hung shields in slot order, the way
        /// <see cref="Read"/> reads them.</summary>
        public static string Write(Dictionary<int, string> hung)
        {
            // Ordering makes equal contents write equal strings, so the rack's string compare does
            // not redraw without a change.
            return string.Join(",", hung
                .OrderBy((h) => h.Key)
                .Select((h) => h.Key.ToString(CultureInfo.InvariantCulture) + ":" + h.Value));
        }

        /// <summary>Whether an item can hang on a hook: a shield whose
        /// drop prefab has an attach prefab to show.</summary>
        public static bool Hangs(ItemDrop.ItemData item)
        {
            return item != null
                && item.m_shared.m_itemType
                    == ItemDrop.ItemData.ItemType.Shield
                && item.m_dropPrefab != null
                && ItemStand.GetAttachPrefab(item.m_dropPrefab) != null;
        }

        /// <summary>Packs a shield for the save: a clone of the item,
        /// one to the stack, unequipped, in a throwaway one-slot
        /// inventory's own byte format, so the save reloads with the
        /// system that wrote it and every value the item has is
        /// kept.</summary>
        public static string Pack(ItemDrop.ItemData item)
        {
            // The clone is saved as a single, unequipped shield in the one cell, so an unequipped
            // copy loads back.
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = 1;
            copy.m_equipped = false;
            copy.m_gridPos = new Vector2i(0, 0);
            // Inventory's own Save is used, so every field it saves on the item is kept.
            var box = new Inventory("kw_shield", null, 1, 1);
            box.AddItem(copy);
            var package = new ZPackage();
            box.Save(package);
            return package.GetBase64();
        }

        /// <summary>Unpacks a shield the save wrote, or null when
        /// what comes back is not one.</summary>
        public static ItemDrop.ItemData Unpack(string saved)
        {
            try
            {
                var box = new Inventory("kw_shield", null, 1, 1);
                box.Load(new ZPackage(saved));
                ItemDrop.ItemData item = box.GetAllItems().FirstOrDefault();
                // A record that loads but has no drop prefab counts as not a shield.
                return item != null && item.m_dropPrefab != null ? item : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Hands an item out the usual way: straight into the
        /// backpack, or at the player's feet when that is full.</summary>
        public static void Give(Player player, ItemDrop.ItemData item)
        {
            Inventory bag = player.GetInventory();
            // CanAddItem is checked first; if the add still fails, the item is dropped.
            if (bag.CanAddItem(item, 1) && bag.AddItem(item))
                player.Message(MessageHud.MessageType.TopLeft,
                    "$msg_added " + item.m_shared.m_name,
                    1, item.GetIcon());
            else
            {
                Transform him = player.transform;
                ItemDrop.DropItem(item, 1,
                    him.position + him.forward * 0.6f + Vector3.up * 0.8f,
                    him.rotation);
            }
        }

        /// <summary>Puts a packed shield down on the ground.</summary>
        public static void Drop(string saved, Vector3 at, Quaternion turn)
        {
            ItemDrop.ItemData shield = Unpack(saved);
            if (shield != null)
                ItemDrop.DropItem(shield, 1, at, turn);
        }

        /// <summary>The hash of the save key.</summary>
        public static readonly int Hash = "kw_shields".GetStableHashCode();
    }
}
