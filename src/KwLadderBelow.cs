using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// What lies under a ladder's rail, sampled along it: where the rail has a
    /// floor under it, where the deck ends, and what piece stands in the way.
    /// </summary>
    public static class KwLadderBelow
    {
        /// <summary>How often the rail is sampled, in metres.</summary>
        public const float Step = 0.1f;

        /// <summary>
        /// Where a ladder's rail stops being held, told as runs along it: no
        /// floor (the deck ends, or only the hull is under it) or a piece in
        /// the way.
        /// </summary>
        /// <param name="floors">The deck line under each sample, added as the
        /// samples are taken: the hit's height, or six metres below the rail
        /// where nothing is under it.</param>
        public static List<KwLadderBound> Of(KwLadderEdge edge,
            List<(float At, float Floor)> floors)
        {
            return Runs(edge, s => Sample(edge, s, floors));
        }

        /// <summary>Samples along an edge and joins the samples with the same
        /// verdict into runs; runs without a verdict are left out.</summary>
        public static List<KwLadderBound> Runs(KwLadderEdge edge,
            Func<float, (KwLadderBoundKind? Kind, string Name)> sample)
        {
            List<KwLadderBound> bounds = new List<KwLadderBound>();
            // At least one sample, and samples no more than Step apart: a 0.25 m rail gives three
            // of about 0.083 m.
            int steps = Mathf.Max(1, Mathf.CeilToInt(edge.Length / Step));
            float step = edge.Length / steps;
            float from = 0f;
            (KwLadderBoundKind? Kind, string Name) run = (null, "");
            for (int i = 0; i < steps; i++)
            {
                (KwLadderBoundKind? Kind, string Name) here = sample((i + 0.5f) * step);
                // A run breaks where the kind or the name changes, so two pieces of one kind give
                // two runs.
                if (here.Kind != run.Kind || here.Name != run.Name)
                {
                    Close(bounds, run, from, i * step);
                    from = i * step;
                    run = here;
                }
            }
            // The last run is closed at the full length.
            Close(bounds, run, from, edge.Length);
            return bounds;
        }

        /// <summary>The deck line at the sample nearest along the rail, or
        /// <paramref name="none"/> with no samples.</summary>
        public static float Floor(List<(float At, float Floor)> floors, float s,
            float none)
        {
            float deck = none;
            float nearest = float.MaxValue;
            foreach ((float at, float line) in floors)
            {
                // Strictly less, so the first of two equally near samples wins.
                if (Mathf.Abs(at - s) < nearest)
                {
                    deck = line;
                    nearest = Mathf.Abs(at - s);
                }
            }
            return deck;
        }

        /// <summary>Adds a run with a verdict to the bounds; a run without one
        /// adds nothing.</summary>
        private static void Close(List<KwLadderBound> found,
            (KwLadderBoundKind? Kind, string Name) run, float from, float to)
        {
            if (run.Kind.HasValue && to > from)
            {
                found.Add(new KwLadderBound(from, to, run.Kind.Value, run.Name));
            }
        }

        /// <summary>One sample's verdict and its reason: none over a floor or
        /// another ladder, no floor where nothing or only the hull is under
        /// the rail, and the piece's name where one stands in the way.</summary>
        private static (KwLadderBoundKind?, string) Sample(KwLadderEdge edge,
            float s, List<(float At, float Floor)> floors)
        {
            Vector3 point = edge.At(s);
            if (!KwLadderDrop.Under(point, edge.OutwardAt(s),
                edge.Piece.transform, out RaycastHit hit))
            {
                // Nothing under the rail: the floor is put six metres below it.
                floors.Add((s, point.y - 6f));
                return (KwLadderBoundKind.NoFloor, KwLadderBound.DeckEnd);
            }
            floors.Add((s, hit.point.y));
            // A floor under the rail holds it, whatever piece it belongs to.
            if (KwLadderDrop.Floor(hit))
            {
                return (null, "");
            }
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            if (piece == null || IsHull(piece))
            {
                // Nothing piece-made under the rail, or the hull itself: no floor.
                return (KwLadderBoundKind.NoFloor, KwLadderBound.DeckEnd);
            }
            // Another ladder under the rail is not in the way.
            return KwLadderTool.IsLadder(piece)
                ? (null, "")
                : (KwLadderBoundKind.Solid, Name(piece));
        }

        /// <summary>The generated prefabs that are the hull's own.</summary>
        private static readonly string[] Hull =
        {
            "planking", "rib", "keel", "rail", "bowsprit",
        };

        /// <summary>Whether a piece is the hull's own: a dock, a keel, or one of
        /// the generated hull prefabs.</summary>
        private static bool IsHull(Piece piece)
        {
            string name = Utils.GetPrefabName(piece.gameObject);
            return name.StartsWith("KW_dock", StringComparison.Ordinal)
                || name.StartsWith("KW_keel", StringComparison.Ordinal)
                || (name.StartsWith("KW_gen_", StringComparison.Ordinal)
                    && Array.IndexOf(Hull, name.Substring("KW_gen_".Length)) >= 0);
        }

        /// <summary>A crossed piece's name for the reason: "mast" for a sail,
        /// else its localized name in lower case, or "obstacle" if that is
        /// empty, too long or not plain text.</summary>
        private static string Name(Piece piece)
        {
            if (Utils.GetPrefabName(piece.gameObject) == "KW_gen_sail")
            {
                return "mast";
            }
            string name = Localization.instance != null
                ? Localization.instance.Localize(piece.m_name) : piece.m_name;
            // The checks catch a name left as a raw key, with brackets or with markup, or too long
            // to say.
            return name.Length > 0 && name.Length <= 24
                    && name.IndexOfAny(new[] { '$', '[', '<' }) < 0
                ? name.ToLowerInvariant()
                : KwLadderBound.Obstacle;
        }
    }
}
