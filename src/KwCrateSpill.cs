using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Emptying a crate: its contents go out one stack at a time, each to its own spot on solid ground a little way
    /// around the crate.
    /// </summary>
    public static class KwCrateSpill
    {
        /// <summary>The reach the contents fan out to, a little past the crate itself.</summary>
        public const float Reach = 1.5f;

        /// <summary>
        /// Tries is spots per stack, Eye the sight height above `at`, Over the lift off the hit,
        /// Clear the free radius, and Down the ray length.
        /// </summary>
        private const int Tries = 6;
        private const float Eye = 0.5f;
        private const float Over = 0.25f;
        private const float Clear = 0.15f;
        private const float Down = 3f;

        /// <summary>Drops every stack that can be dropped and leaves the rest in the container.</summary>
        public static void Out(Container box, Vector3 at, int seed)
        {
            Inventory inventory = box.GetInventory();
            // A fixed seed with the same contents in the same order repeats the same spread.
            System.Random random = new System.Random(seed);
            // The list is copied, so removing items cannot disturb the loop.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inventory.GetAllItems());
            List<ItemDrop.ItemData> left = new List<ItemDrop.ItemData>();

            for (int i = 0; i < items.Count; i++)
            {
                if (!Drop(items[i], Spot(at, i, random), random))
                {
                    left.Add(items[i]);
                }
            }

            // When every stack dropped, the inventory is cleared in one call.
            if (left.Count == 0)
            {
                inventory.RemoveAll();
                return;
            }

            Take(inventory, items, left);
        }

        /// <summary>Removes the stacks that were dropped, keeping those that could not be.</summary>
        private static void Take(Inventory inventory, List<ItemDrop.ItemData> items, List<ItemDrop.ItemData> kept)
        {
            foreach (ItemDrop.ItemData item in items)
            {
                if (!kept.Contains(item))
                {
                    inventory.RemoveItem(item);
                }
            }
        }

        private static bool Drop(ItemDrop.ItemData item, Vector3 at, System.Random random)
        {
            if (item.m_dropPrefab == null)
            {
                return false;
            }

            ItemDrop drop = ItemDrop.DropItem(item, 0, at, Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f));

            // Only stacks of more than one get the heap flag and are registered.
            if (item.m_stack > 1 && drop.m_nview != null)
            {
                ZDO zdo = drop.m_nview.GetZDO();

                if (zdo != null)
                {
                    zdo.Set(KwCrateHeap.HeapHash, true);
                    KwCrateHeap.Add(drop);
                }
            }

            return true;
        }

        /// <summary>Spreads the contents: angle by the golden angle, distance by the square root of a uniform draw over the reach.</summary>
        private static Vector3 Spot(Vector3 at, int index, System.Random random)
        {
            Vector3 eye = at + Vector3.up * Eye;

            for (int attempt = 0; attempt < Tries; attempt++)
            {
                // The index steps by the 137.5° golden angle. Each retry turns a further 61° and
                // adds up to 0.5 rad of jitter.
                float angle = (index * 137.5f + attempt * 61f) * Mathf.Deg2Rad + (float)random.NextDouble() * 0.5f;
                // The square root spreads stacks evenly by area. The 0.1 floor keeps them at least
                // 1.5·√0.1 ≈ 0.47 out, at most 1.5.
                float out_ = Reach * Mathf.Sqrt(0.1f + 0.9f * (float)random.NextDouble());
                Vector3 aim = eye + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * out_;
                Vector3? landed = Surface(eye, aim);

                if (landed.HasValue)
                {
                    return landed.Value;
                }
            }

            // After six failures the stack goes to the sight point, 0.5 above `at`, without any
            // checks.
            return eye;
        }

        /// <summary>Down to the first solid surface under the aim, lifted onto the water where it is flooded; null if blocked.</summary>
        private static Vector3? Surface(Vector3 eye, Vector3 aim)
        {
            int solid = KwCargo.Solid;

            // A blocked line of sight rejects the spot, so nothing lands behind a wall.
            if (Physics.Linecast(eye, aim, solid, QueryTriggerInteraction.Ignore))
            {
                return null;
            }

            // The ray starts 1.0 above `at` and reaches 3 down, to 2.0 below it.
            if (!Physics.Raycast(aim + Vector3.up * Eye, Vector3.down, out RaycastHit hit, Down, solid, QueryTriggerInteraction.Ignore))
            {
                return null;
            }

            Vector3 at = hit.point + Vector3.up * Over;
            float? water = KwCargoCast.Water(at, 0f);

            // A flooded spot goes 0.1 over the water surface.
            if (water.HasValue && water.Value > at.y)
            {
                at.y = water.Value + 0.1f;
            }

            return Physics.CheckSphere(at, Clear, solid, QueryTriggerInteraction.Ignore) ? null : new Vector3?(at);
        }
    }
}
