using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>Everything about the ship, measured in the windlass's own frame.</summary>
    public sealed class KwAnchorShip
    {
        public List<KwAnchorHull> Hulls { get; } = new List<KwAnchorHull>();
        public List<KwAnchorRail> Rails { get; } = new List<KwAnchorRail>();
        public List<KwAnchorDeck> Decks { get; } = new List<KwAnchorDeck>();
        public List<KwAnchorCabin> Cabins { get; } = new List<KwAnchorCabin>();
        public List<Vector3> Ribs { get; } = new List<Vector3>();      // where each rib stands
        private readonly List<KwAnchorSolid> solids = new List<KwAnchorSolid>();
        /// <summary>
        /// Our own fittings are kept apart from the ship's solids and are only checked when asked
        /// for, though Near gathers both.
        /// </summary>
        private readonly List<KwAnchorSolid> own = KwAnchorFixtures.Own();

        public KwAnchorShip(List<KwBpPiece> pieces, KwBpPiece windlass)
        {
            // A scratch blueprint of all pieces lets fixtures look at their neighbours while being
            // built.
            KwBlueprint ship = new KwBlueprint("");
            ship.Pieces.AddRange(pieces);
            // Hatches are gathered before any deck is built, since deck holes need every hatch at
            // once.
            List<(Vector3 at, Vector3[] area)> hatches = Hatches(pieces);

            foreach (KwBpPiece piece in pieces)
                if (piece != windlass) Take(piece, KwAnchorPose.Of(windlass, piece), ship, hatches);

            // Whether each cabin holds the spot just above the windlass.
            foreach (KwAnchorCabin cabin in Cabins) cabin.Holds = cabin.Inside(new Vector3(0, 0, 0.45f), 0f);

            // Solids are tested in this order and the first hit names the blocker, so hulls
            // outrank rails, decks and cabins.
            solids.AddRange(Hulls);
            solids.AddRange(Rails);
            solids.AddRange(Decks);
            solids.AddRange(Cabins);
        }

        /// Whether any cabin holds the windlass.
        public bool Housed => Cabins.Exists(c => c.Holds);

        /// What, if anything, would catch a ball of this radius, here: the ship first, then the
        /// fittings of our own when asked for. First catch wins.
        public string Blocker(Vector3 p, float r, bool outboard, bool withOwn = false)
        {
            string hit = Blocker(p, r, outboard, solids);
            if (hit == null && withOwn) hit = Blocker(p, r, outboard, own);
            return hit;
        }

        public static string Blocker(Vector3 p, float r, bool outboard, List<KwAnchorSolid> among)
        {
            foreach (KwAnchorSolid solid in among)
                if (solid.Blocks(p, r, outboard)) return solid.What;
            return null;
        }

        /// What could touch a run between two points: those whose bounds come within reach of it.
        public List<KwAnchorSolid> Near(Vector3 a, Vector3 b, float reach)
        {
            List<KwAnchorSolid> near = new List<KwAnchorSolid>();
            foreach (List<KwAnchorSolid> group in new[] { solids, own })
                foreach (KwAnchorSolid solid in group)
                    if (KwAnchorRod.Near(solid.Middle, a, b) < solid.Radius + reach) near.Add(solid);
            return near;
        }

        /// The deck top over this spot nearest to a given height, if one lies within the given distance of it.
        public float? DeckTop(float x, float y, float near, float within)
        {
            float? top = null;
            foreach (KwAnchorDeck deck in Decks)
            {
                float? at = deck.Top(x, y);
                // On a tie the first deck found is kept.
                if (at.HasValue && Mathf.Abs(at.Value - near) <= within
                    && (!top.HasValue || Mathf.Abs(at.Value - near) < Mathf.Abs(top.Value - near))) top = at;
            }
            return top;
        }

        private void Take(KwBpPiece piece, KwAnchorPose pose, KwBlueprint ship, List<(Vector3, Vector3[])> hatches)
        {
            // A piece with no saved span text reads as an empty string, so parsing below fails and
            // it falls back to a fixture.
            string saved = KwBpData.Text(piece.Data, SpanHash) ?? "";
            if (KwHouses.IsPart(piece.Prefab))
            {
                if (KwCabinSpec.TryParse(saved, out KwCabinSpec spec)) Cabins.Add(new KwAnchorCabin(pose, spec));
                return;
            }
            if (piece.Prefab == "KW_gen_rib") Ribs.Add(pose.Out(Vector3.zero));
            else if (Part(piece, pose, saved, hatches)) return;
            KwAnchorFixtures.Add(solids, piece, pose, ship);
        }

        private bool Part(KwBpPiece piece, KwAnchorPose pose, string saved, List<(Vector3 at, Vector3[] area)> hatches)
        {
            string which = piece.Prefab.StartsWith("KW_gen_", System.StringComparison.Ordinal)
                ? piece.Prefab.Substring("KW_gen_".Length) : "";
            if ((which != "planking" && which != "deck" && which != "rail") || !KwSpan.TryParse(saved, out KwSpan span)) return false;
            if (which == "planking") Hulls.Add(new KwAnchorHull(piece, pose, span));
            else if (which == "rail") Rails.Add(new KwAnchorRail(pose, span, KwShieldRecord.Read(KwBpData.Text(piece.Data, KwShieldRecord.Hash)).Keys));
            else
            {
                KwDef def = span.Def(which);
                Quaternion back = KwAnchorPose.Back(piece.Rotation);
                // Hatch corners are turned into the deck piece's own frame so holes line up with
                // its planks.
                Decks.Add(new KwAnchorDeck(pose, def, KwDeckHoles.Of(p => back * (p - piece.Position), def, hatches)));
            }
            return true;
        }

        private static List<(Vector3 at, Vector3[] area)> Hatches(List<KwBpPiece> pieces)
        {
            List<(Vector3, Vector3[])> all = new List<(Vector3, Vector3[])>();
            foreach (KwBpPiece piece in pieces)
            {
                Vector2? size = KwHatch.Opening(piece.Prefab);
                if (!size.HasValue) continue;
                float w = size.Value.x / 2f, h = size.Value.y / 2f;
                var corners = new Vector3[4];
                for (int i = 0; i < 4; i++)
                    corners[i] = piece.Position + piece.Rotation *
                        KwMesh.ToUnity(new Vector3(i == 1 || i == 2 ? w : -w, i >= 2 ? h : -h, 0));
                all.Add((piece.Position, corners));
            }
            return all;
        }

        /// <summary>
        /// The stable hash is used so the same key reads back across sessions.
        /// </summary>
        private static readonly int SpanHash = "kw_span".GetStableHashCode();
    }

    /// <summary>A piece's position and turn in the windlass's frame.</summary>
    public readonly struct KwAnchorPose
    {
        public KwAnchorPose(Vector3 position, Quaternion turn) { Position = position; Turn = turn; }
        public Vector3 Position { get; }
        public Quaternion Turn { get; }

        public static KwAnchorPose Of(KwBpPiece windlass, KwBpPiece piece)
        {
            Quaternion back = Back(windlass.Rotation);
            return new KwAnchorPose(back * (piece.Position - windlass.Position), back * piece.Rotation);
        }

        /// Undoes a unit rotation by taking its conjugate.
        public static Quaternion Back(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public Vector3 Local(Vector3 kit)   // a point of the windlass's frame, into the piece's own
            => KwMesh.ToKit(Back(Turn) * (KwMesh.ToUnity(kit) - Position));

        public Vector3 Out(Vector3 kit)     // a point of the piece's own, out to the windlass's frame
            => KwMesh.ToKit(Turn * KwMesh.ToUnity(kit) + Position);

        public Vector3 Way(Vector3 kit)     // a direction of the piece's own, turned into the windlass's frame
            => KwMesh.ToKit(Turn * KwMesh.ToUnity(kit));
    }
}
