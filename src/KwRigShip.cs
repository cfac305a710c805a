using System.Collections.Generic;
using UnityEngine;

// A finished ship the way the rigging sees one: its solids, plus where it is
// and which way round.
namespace Broadside
{
    public sealed class KwRigShip
    {
        private bool own;

        public KwRigShip(List<KwBpPiece> pieces, KwBpPiece self)
        {
            Hull = new KwAnchorShip(pieces, self);
            // With no hull, the frame and tier fall back to the identity pose and Meadows, so the
            // edges and ties still have a frame to work in.
            Frame = Hull.Hulls.Count > 0
                ? Hull.Hulls[0].Pose
                : new KwAnchorPose(Vector3.zero, Quaternion.identity);
            Tier = Hull.Hulls.Count > 0
                ? KwBiomeTiers.Of(Hull.Hulls[0].Piece.Data)
                : KwBiomeTiers.Meadows;
            foreach (KwBpPiece piece in pieces)
            {
                // The mast's own piece is left out here; its sails come in through Own.
                if (piece != self)
                {
                    Take(piece, KwAnchorPose.Of(self, piece));
                }
            }

            // Base is found at the origin, which is where the mast stands.
            Base = Cabins.Find(cabin => cabin.Carries(Vector3.zero));
            Solids.AddRange(Hull.Hulls);
            Solids.AddRange(Hull.Rails);
            Solids.AddRange(Hull.Decks);
            Solids.AddRange(Cabins);
            Solids.AddRange(RoofRails);
            // Edges are read last, after every cabin and rail is known, because Covered and the
            // rail checks look across all of them.
            Edges = KwRigEdges.Of(this);
        }

        public List<KwRigCabin> Cabins { get; } = new List<KwRigCabin>();
        public List<KwRigRoofRail> RoofRails { get; } = new List<KwRigRoofRail>();
        public List<KwAnchorSolid> Solids { get; } = new List<KwAnchorSolid>();

        public KwAnchorShip Hull { get; }

        public KwAnchorPose Frame { get; }

        public KwBiomeTier Tier { get; }

        // The cabin whose roof the mast stands on, if any.
        public KwRigCabin Base { get; }

        // Where a rope may stand off the ship midway - see KwRigEdges.
        public List<KwRigEdge> Edges { get; }

        public void Own(List<KwSailLayout> sails)
        {
            if (own)
            {
                return;
            }

            own = true;
            // The sails are added in the ship's own frame, where the mast stands at the origin.
            KwRigSails.Add(Solids, new KwAnchorPose(Vector3.zero, Quaternion.identity), sails);
        }

        // Where along the ship the aim is, and which side a line to it stands
        // off: the aim's own side when it is well off the centreline, else the
        // side it lies on from the start.
        public (float X, float Side) Place(Vector3 from, Vector3 aim)
        {
            Vector3 spot = Frame.Local(aim);
            Vector3 start = Frame.Local(from);
            // An aim within 0.3 of the centreline takes its side from where it lies relative to
            // the start: with the start at y 0.5 and the aim at 0.1, the line goes to the right.
            float off = Mathf.Abs(spot.y) > 0.3f ? spot.y : spot.y - start.y;
            return (spot.x, off >= 0f ? 1f : -1f);
        }

        // The highest deck or cabin top at the point that is still below
        // under, if there is one.
        public float? Top(Vector3 p, float under)
        {
            float? top = null;
            foreach (KwAnchorDeck deck in Hull.Decks)
            {
                top = Higher(top, deck.Top(p.x, p.y), under);
            }

            foreach (KwRigCabin cabin in Cabins)
            {
                top = Higher(top, cabin.RoofTop(p), under);
            }

            return top;
        }

        private static float? Higher(float? best, float? top, float under)
        {
            // Only tops strictly below under count, and the highest of those wins.
            return top.HasValue && top.Value < under && (best == null || top.Value > best.Value)
                ? top
                : best;
        }

        public List<KwAnchorSolid> Near(Vector3 a, Vector3 b, float reach)
        {
            var near = new List<KwAnchorSolid>();
            foreach (KwAnchorSolid solid in Solids)
            {
                if (KwAnchorRod.Near(solid.Middle, a, b) < solid.Radius + reach)
                {
                    near.Add(solid);
                }
            }

            return near;
        }

        private void Take(KwBpPiece piece, KwAnchorPose pose)
        {
            // Data without a span entry is read as an empty string.
            string data = KwBpData.Text(piece.Data, SpanHash) ?? "";
            if (
                KwHouses.IsPart(piece.Prefab) &&
                KwCabinSpec.TryParse(data, out KwCabinSpec spec)
            )
            {
                Cabins.Add(new KwRigCabin(pose, spec, KwBiomeTiers.Of(piece.Data)));
                return;
            }

            if (
                piece.Prefab == "KW_gen_rail" &&
                KwRoofRail.TryParse(data, out KwRoofRail rail)
            )
            {
                RoofRails.Add(new KwRigRoofRail(pose, rail));
                return;
            }

            if (
                piece.Prefab == "KW_gen_sail" &&
                KwMastSpec.TryParse(data, out KwMastSpec mast)
            )
            {
                Mast(pose, mast);
            }
        }

        private void Mast(KwAnchorPose pose, KwMastSpec mast)
        {
            Solids.Add(
                new KwAnchorColumn(
                    "a mast",
                    pose.Out(Vector3.zero),
                    mast.Mast,
                    KwSailLayout.RadiusOf(mast.Mast) + 0.03f
                )
            );
            KwRigSails.Add(
                Solids,
                pose,
                KwSailLayout.Of(mast)
            );
        }

        private static readonly int SpanHash = "kw_span".GetStableHashCode();
    }
}
