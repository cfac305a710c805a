/*
 * Gives every trawl piece a cost resolved by item id against the running ObjectDB, and adds each
 * piece to the build list passed. Ids the database lacks are dropped with a warning, so a piece
 * may end up with fewer requirements, or none.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// Puts the trawl pieces into the hammer's build list.
    public static class KwTrawlHammer
    {
        /// Each piece's cost is looked up by item id in the running game's database.
        public static void Add(ObjectDB database, List<GameObject> pieces)
        {
            foreach (GameObject piece in KwTrawl.All)
            {
                piece.GetComponent<Piece>().m_resources = Cost(database);
                // The check lets Add run again without duplicating pieces while still refreshing
                // their costs.
                if (!pieces.Contains(piece)) pieces.Add(piece);
            }
        }

        private static Piece.Requirement[] Cost(ObjectDB database)
        {
            List<Piece.Requirement> cost = new List<Piece.Requirement>();
            foreach ((string id, int amount) in KwTrawl.Cost)
            {
                ItemDrop item = database.GetItemPrefab(id)?.GetComponent<ItemDrop>();
                if (item != null)
                {
                    cost.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
                    continue;
                }
                Log.Warn($"Broadside: BS_trawl_winch costs {id}, which the game does not have; left out.");
            }
            return cost.ToArray();
        }
    }
}
