using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Putting a plan down: one piece per section.
    /// </summary>
    public static class KwPierBuild
    {
        /// <summary>Place a piece for every section, the first with the
        /// player's placing swing, and give each its section's spec. Returns
        /// how many went in.</summary>
        public static int Spawn(Player player, KwPierPlan plan)
        {
            // Without the prefab nothing is placed, and 0 is returned.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(plan.Kind.Prefab) : null;
            var piecePrefab = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piecePrefab == null)
            {
                Log.Warn("Broadside docks: no " + plan.Kind.Prefab + " in the network scene; nothing built.");
                return 0;
            }
            var done = 0;
            for (var i = 0; i < plan.Sections.Count; i++)
            {
                // Only the first section plays the placing swing.
                player.PlacePiece(piecePrefab, plan.SectionAt(i), plan.Turn, i == 0, player.NoCostCheat());
                // Newest only accepts the list's last entry, so it must be read straight after
                // PlacePiece.
                var placed = Newest(prefab.name, player.GetPlayerID());
                // A missing section is skipped and not counted, and the rest are still placed.
                if (placed == null) { Log.Warn($"Broadside docks: section {i + 1} of a dock was not found after placing it."); continue; }
                KwPier.Take(placed.gameObject, plan.Sections[i]);
                done++;
            }
            return done;
        }

        /// <summary>The dock just built: the placed-pieces list's last entry,
        /// when it is of the prefab and was laid by this player.</summary>
        public static Piece Newest(string prefab, long creator)
        {
            var placed = Piece.s_allPieces;
            var last = placed.Count > 0 ? placed[placed.Count - 1] : null;
            // Null when the list is empty, when the last entry is another prefab, or when another
            // player laid it.
            return last == null || Utils.GetPrefabName(last.gameObject) != prefab || last.GetCreator() != creator ? null : last;
        }
    }
}
