/*
 * Replaces the game's snap-point search for pieces whose prefab name starts with "KW_". It gathers
 * the ghost's own snap points and the snap points within 10 units of it. The dock guide then gets
 * its own search, and otherwise the closest pair within reach is chosen, as long as the pair
 * passes the name rules in Meets. KwSnaps creates the named snap-point children that those rules
 * match against.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    [HarmonyPatch(typeof(Player), nameof(Player.FindClosestSnapPoints))]
    public static class KwSnapRules
    {
        /// <summary>
        /// A listed name snaps only to the names in its list. Names missing from the table snap
        /// freely to one another but never to a listed name.
        /// </summary>
        private static readonly Dictionary<string, string[]> Meets = new Dictionary<string, string[]>
        {
            ["Keel joint"]  = new[] { "Keel joint" },
            ["Keel foot"]   = new[] { "Keel rest" },
            ["Keel rest"]   = new[] { "Keel foot" },
            ["Keel top"]    = new string[0],
            ["Rudder pin"]  = new[] { "Rudder" },
            ["Rudder"]      = new[] { "Rudder pin" },
            ["Post top"]    = new[] { "Cap foot" },
            ["Cap foot"]    = new[] { "Post top" },
            ["Block seat"]  = new[] { "Cradle foot" },
            ["Cradle foot"] = new[] { "Block seat" },
            ["Guide end"]   = new[] { "Guide end" },
        };

        /// <summary>
        /// Example: "Keel foot" fits only "Keel rest", while "Keel top" fits nothing. An unlisted
        /// point fits any unlisted candidate, but it does not fit "Rudder".
        /// </summary>
        public static bool Fits(string point, string candidate) => Meets.TryGetValue(point, out string[] needs) ? System.Array.IndexOf(needs, candidate) >= 0 : !Meets.ContainsKey(candidate);

        [HarmonyPrefix]
        private static bool Prefix(Player __instance, Transform ghost, float maxSnapDistance, ref Transform a, ref Transform b, List<Piece> pieces, ref bool __result)
        {
            // Any other ghost falls through to the game's own method.
            if (!Utils.GetPrefabName(ghost.gameObject).StartsWith("KW_"))
                return true;
            Transform mine = null, theirs = null;
            __result = PatchGuard.Guard.Run("Broadside snapping", () => Find(__instance, ghost, maxSnapDistance, pieces, out mine, out theirs));
            // The ref parameters can't be captured by the lambda, so the results go through these
            // locals. Returning false then skips the game's method.
            a = mine;
            b = theirs;
            return false;
        }

        private static bool Find(Player player, Transform ghost, float reach, List<Piece> edgeCache, out Transform mine, out Transform theirs)
        {
            // Reuses the player's scratch lists, which are cleared here so nothing carries over
            // from the previous call.
            List<Transform> points = player.m_tempSnapPoints1, others = player.m_tempSnapPoints2;
            points.Clear();
            ghost.GetComponent<Piece>().GetSnapPoints(points);
            others.Clear();
            edgeCache.Clear();
            // The 10-unit gather radius is fixed; reach is applied afterwards, point by point, in
            // Nearest.
            Piece.GetSnapPoints(ghost.position, 10f, others, edgeCache);
            mine = theirs = null;
            // The guide search runs only when the player hasn't picked a manual snap point, and it
            // is used only when it finds a pair.
            if (player.m_manualSnapPoint < 0 && Utils.GetPrefabName(ghost.gameObject) == "KW_dockguide" && KwGuideSnap.Find(ghost, others, points, out mine, out theirs))
                return true;
            var best = float.MaxValue;
            for (var i = 0; i < points.Count; i++)
            {
                // A manual choice limits the search to that one point of the ghost.
                if (player.m_manualSnapPoint >= 0 && i != player.m_manualSnapPoint) continue;
                Transform other = Nearest(points[i], others, reach, out var distance);
                // Because only a strictly shorter distance replaces the current best, on a tie the
                // earlier ghost point keeps the match.
                if (other == null || distance >= best) continue;
                best = distance;
                mine = points[i];
                theirs = other;
            }

            return mine != null;
        }

        private static Transform Nearest(Transform point, List<Transform> others, float reach, out float distance)
        {
            Transform best = null;
            distance = float.MaxValue;
            foreach (Transform other in others)
            {
                // The same strict comparison applies here, so the first candidate at a given
                // distance is kept.
                var length = Vector3.Distance(other.position, point.position);
                /// Range decides affordance; the pair rules reject wrong parts.
                if (length > reach || length >= distance || !Fits(point.name, other.name)) continue;
                best = other;
                distance = length;
            }

            return best;
        }
    }

    public static class KwSnaps
    {
        /// <summary>
        /// Adds the definition's snap points to a piece as inactive
        /// "snappoint" children on the piece's layer, placed relative to the
        /// definition's pivot.
        /// </summary>
        public static void Add(Transform root, KwDef def)
        {
            // The definition's 2D pivot supplies x and z, with y left at zero, and it is
            // subtracted from each snap position.
            Vector3 pivot = new Vector3(def.Pivot.x, 0, def.Pivot.y);
            foreach ((string markName, Vector3 at) in def.Snaps)
            {
                // The mark's name is the label that Fits compares.
                GameObject mark = new GameObject(markName)
                {
                    tag = "snappoint",
                    layer = root.gameObject.layer
                };
                mark.transform.SetParent(root, false);
                mark.transform.localPosition = KwMesh.ToUnity(at - pivot);
                mark.SetActive(false);
            }
        }
    }
}
