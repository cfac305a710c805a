/*
 * Totals the material costs of a set of decor plans, tests them against the player's inventory and
 * formats them for the HUD. Sum merges requirements per item; CanPay and Affordable test totals
 * through KwGamePay.Has, and they and Text treat the no-cost cheat or the NoBuildCost global key
 * as making everything free. MissingStation separately reports the first crafting station a plan
 * needs that the player is not near.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Broadside
{
    public static class KwDecorCost
    {
        /// <summary>
        /// Colours used by Text for needs the player cannot and can cover.
        /// </summary>
        const string Lacking = "#ff7a6a";
        const string Enough = "#e8d8b0";

        public static bool Free(Player player)
        {
            return player.NoCostCheat()
                   || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost));
        }

        /// <summary>
        /// Builds fresh Requirement objects, so adding amounts here never changes the plans' own
        /// costs.
        /// </summary>
        public static List<Piece.Requirement> Sum(IEnumerable<KwDecorPlan> plans)
        {
            List<Piece.Requirement> sum = new List<Piece.Requirement>();

            foreach (KwDecorPlan plan in plans)
            {
                Add(sum, plan.Cost);
            }

            return sum;
        }

        static void Add(List<Piece.Requirement> sum, Piece.Requirement[] more)
        {
            foreach (Piece.Requirement need in more)
            {
                // Entries with no item or a non-positive amount are dropped rather than summed.
                if (need.m_resItem == null || need.m_amount <= 0)
                {
                    continue;
                }

                // Matches on the item reference, so two plans needing 5 and 3 of one item give one
                // entry of 8.
                Piece.Requirement have = sum.Find(r => r.m_resItem == need.m_resItem);

                if (have != null)
                {
                    have.m_amount += need.m_amount;
                }
                else
                {
                    sum.Add(new Piece.Requirement
                    {
                        m_resItem = need.m_resItem, m_amount = need.m_amount, m_recover = true
                    });
                }
            }
        }

        public static bool CanPay(Player player, List<Piece.Requirement> sum)
        {
            // An empty total is always payable, since TrueForAll holds on an empty list.
            return Free(player) || sum.TrueForAll(need => KwGamePay.Has(player, need));
        }

        /// <summary>
        /// Greedy in list order: each plan stays if the running total with it is still payable,
        /// otherwise it is skipped and later plans still get their turn. With 10 of an item and
        /// plans costing 6, 6 and 3, the first and third are kept for a total of 9.
        /// </summary>
        public static List<KwDecorPlan> Affordable(Player player, List<KwDecorPlan> plans)
        {
            if (Free(player))
            {
                return new List<KwDecorPlan>(plans);
            }

            List<KwDecorPlan> kept = new List<KwDecorPlan>();

            foreach (KwDecorPlan plan in plans)
            {
                kept.Add(plan);

                if (!CanPay(player, Sum(kept)))
                {
                    kept.RemoveAt(kept.Count - 1);
                }
            }

            return kept;
        }

        public static string MissingStation(Player player, IEnumerable<KwDecorPlan> plans)
        {
            // Skips the check entirely when the cheat is on or the NoWorkbench global key is set.
            if (player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
            {
                return null;
            }

            foreach (KwDecorPlan plan in plans)
            {
                CraftingStation station = plan.Kind.Piece.m_craftingStation;

                // Returns the first missing station's name, or null when every plan's station is
                // in range or a plan needs none.
                if (station != null && CraftingStation.HaveBuildStationInRange(station.m_name, player.transform.position) == null)
                {
                    return station.m_name;
                }
            }

            return null;
        }

        public static string Text(Player player, List<Piece.Requirement> sum)
        {
            if (sum.Count == 0 || Free(player))
            {
                return "free";
            }

            StringBuilder text = new StringBuilder();

            foreach (Piece.Requirement need in sum)
            {
                string name = Localization.instance.Localize(need.m_resItem.m_itemData.m_shared.m_name);
                // Shows the amount held whether or not it covers the need; only the colour
                // reflects KwGamePay.Has.
                int have = player.GetInventory().CountItems(need.m_resItem.m_itemData.m_shared.m_name);

                string color = KwGamePay.Has(player, need) ? Enough : Lacking;

                text.Append(text.Length > 0 ? ", " : "")
                    .Append($"<color={color}>{need.m_amount} {name}</color> (have {have})");
            }

            return text.ToString();
        }
    }
}
