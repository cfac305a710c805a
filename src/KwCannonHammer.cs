using System.Collections.Generic;
using System.Linq;
using BundlePrefabs;
using UnityEngine;

namespace Broadside
{
    /// <summary>The hammer's list of cannon pieces: each offered once its
    /// tier has appeared, at the cost its armory entry names.</summary>
    public static class KwCannonHammer
    {
        /// <summary>What the menu offers now.</summary>
        public static int Offered => KwCannonPrefabs.All.Count(Shown);

        /// <summary>Sets each piece's cost, and puts the offered pieces in
        /// the hammer's list and takes the others out.</summary>
        public static void Add(ObjectDB database, List<GameObject> pieces)
        {
            // The costs are set on every piece, shown or not, so a piece offered later already has
            // them.
            foreach (GameObject prefab in KwCannonPrefabs.All)
            {
                prefab.GetComponent<Piece>().m_resources = Cost(database, prefab.name);
                if (!Shown(prefab))
                {
                    // Pieces of a tier not yet shown are taken out of a list that may hold them
                    // from an earlier pass.
                    pieces.Remove(prefab);
                }
                else if (!pieces.Contains(prefab))
                {
                    pieces.Add(prefab);
                }
            }
        }

        /// <summary>Whether their tier has appeared.</summary>
        private static bool Shown(GameObject prefab)
        {
            // A prefab with no armory entry is never offered.
            KwArmDef arm = KwArmory.OfPrefab(prefab.name);
            return arm != null && KwTiers.Shown(arm.Tier);
        }

        /// <summary>One piece’s materials, by item name; a name the game does
        /// not have is left out, with a note.</summary>
        private static Piece.Requirement[] Cost(ObjectDB database, string name)
        {
            var resources = new List<Piece.Requirement>();
            // A prefab with no armory entry gets an empty cost.
            foreach ((string item, int amount) in KwArmory.OfPrefab(name)?.Cost
                     ?? new List<(string, int)>())
            {
                ItemDrop drop = database.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    resources.Add(new Piece.Requirement
                    {
                        m_resItem = drop, m_amount = amount, m_recover = true,
                    });
                }
                else
                {
                    Log.Warn($"Broadside cannons: {name} costs {item}, which the game does not have; left out.");
                }
            }
            return resources.ToArray();
        }
    }
}
