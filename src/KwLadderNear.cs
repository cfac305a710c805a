/*
 * Finds what bounds a ladder along one edge: bounds from KwLadderBelow, plus those from nearby
 * ladders, cabin parts and planking with openings. The result is cached until a different edge is
 * asked for or Forget is called. Measure gathers nearby pieces into a shared buffer, and Add turns
 * each one into bounds using a floor lookup that falls back to 6 m below the edge's middle.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// Measures one edge once, for the tool's picker and its hover rather than twice.
    public static class KwLadderNear
    {
        private const float Round = 4f;

        private static readonly string Ladder = "KW_gen_ladder";
        private static readonly string Planking = "KW_gen_planking";
        /// <summary>
        /// Shared scratch buffer for the radius search; it is emptied before and after each use.
        /// </summary>
        private static readonly List<Piece> Found = new List<Piece>();

        private static KwLadderEdge measured;
        private static List<KwLadderBound> NearBounds = new List<KwLadderBound>();

        public static List<KwLadderBound> Of(KwLadderEdge edge)
        {
            // Measures only when the edge differs from the one measured last. The cached list
            // itself is returned, so every caller shares it.
            if (edge != measured)
            {
                KwLadderEdge tell = edge;
                List<KwLadderBound> bounds = Measure(edge);
                measured = tell;
                NearBounds = bounds;
            }
            return NearBounds;
        }

        /// Ships moved on.
        public static void Forget() => measured = null;

        private static List<KwLadderBound> Measure(KwLadderEdge edge)
        {
            List<(float, float)> floors = new List<(float, float)>();
            List<KwLadderBound> found = KwLadderBelow.Of(edge, floors);
            float none = edge.Middle.y - 6f;
            Found.Clear();
            // The radius reaches 4 m past half the edge's length, so a 6 m edge searches 7 m
            // around its middle.
            Piece.GetAllPiecesInRadius(edge.Middle, edge.Length / 2f + 4f, Found);
            // Copies the non-null pieces out, so the shared buffer can be cleared at once.
            List<Piece> near = Found.FindAll(piece => piece != null);
            Found.Clear();
            foreach (Piece piece in near)
            {
                Add(edge, piece, s => KwLadderBelow.Floor(floors, s, none), found);
            }
            return found;
        }

        private static void Add(KwLadderEdge edge, Piece piece, System.Func<float, float> floor, List<KwLadderBound> found)
        {
            // Any piece that is not a ladder, a cabin part with a spec, or planking with saved
            // openings adds nothing.
            string name = Utils.GetPrefabName(piece.gameObject);
            Transform parent = piece.transform;
            System.Func<Vector3, Vector3> world = kit => parent.TransformPoint(KwMesh.ToUnity(kit));
            if (name == Ladder)
            {
                KwLadderFinds.Ladder(edge, parent.position, parent.forward, found);
                return;
            }
            if (KwHouses.IsPart(name) && KwCabinRoofs.Spec(piece, out KwCabinSpec spec))
            {
                KwLadderFinds.Posts(edge, KwCabinPosts.Of(spec), world, floor, found);
                if (spec.Openings.Count > 0)
                {
                    KwLadderFinds.Openings(edge, KwOpeningSurfaces.Cabin(spec), world, floor, found);
                }
                return;
            }
            if (name == Planking)
            {
                string saved = Saved(piece);
                if (saved != null && saved.Contains("|open="))
                {
                    KwLadderFinds.Openings(edge, KwOpeningSurfaces.Of("planking", saved), world, floor, found);
                }
            }
        }

        /// What that deck kept.
        private static string Saved(Piece piece)
        {
            // Null when the piece has no valid view, and Add then skips it; otherwise the stored
            // string, empty by default.
            ZDO zdo = piece.m_nview != null && piece.m_nview.IsValid() ? piece.m_nview.GetZDO() : null;
            return zdo?.GetString(KwGenerated.Key, "");
        }
    }
}
