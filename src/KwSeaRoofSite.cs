using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Broadside
{
    // A cabin's roof on a floating ship: its edges flattened into the roof's own frame.
    public sealed class KwSeaRoofSite
    {
        private const float Reach = 0.35f;

        private KwSeaRoofSite(int cabin, Vector3 origin, Quaternion turn, List<KwRoofSegment> edges)
        {
            Cabin = cabin;
            Origin = origin;
            Turn = turn;
            Edges = edges;
        }

        public int Cabin { get; }
        public Vector3 Origin { get; }
        public Quaternion Turn { get; }
        public List<KwRoofSegment> Edges { get; }

        // The roof of the first cabin this point is on, or null.
        public static KwSeaRoofSite At(KwBlueprint blueprint, Vector3 point)
        {
            // Cabins are tried in blueprint order; where roofs overlap the first wins.
            for (int i = 0; i < blueprint.Pieces.Count; i++)
            {
                KwBpPiece piece = blueprint.Pieces[i];
                KwCabinSpec cabin = KwHouses.IsPart(piece.Prefab) ? KwSeaRoofSite.Spec(piece) : null;
                if (cabin != null && KwSeaRoofSite.On(piece, cabin, point))
                {
                    return KwSeaRoofSite.Of(i, piece, cabin);
                }
            }
            return null;
        }

        // A cabin piece's spec, read once per piece; null where its text does not read.
        private static KwCabinSpec Spec(KwBpPiece piece)
        {
            // Cached per piece instance, including failures as null, so unreadable text is not
            // parsed again each call.
            if (!(KwSeaRoofSite.Specs.TryGetValue(piece, out KwCabinSpec spec)))
            {
                spec = KwCabinSpec.TryParse(KwSeaPiece.Text(piece), out KwCabinSpec got) ? got : null;
                KwSeaRoofSite.Specs.Add(piece, spec);
            }
            return spec;
        }

        // The point is on the roof: inside the sides laterally and within reach of the top.
        private static bool On(KwBpPiece piece, KwCabinSpec spec, Vector3 point)
        {
            // The point is brought into the cabin's own kit frame, where z is height and x and y
            // lie across the roof.
            Vector3 local = KwMesh.ToKit(KwSeaApply.Back(piece.Rotation) * (point - piece.Position));
            // A 0.35 margin on height and on the ends lets a point a little off the roof still
            // count.
            if (Mathf.Abs(local.z - spec.Top) > KwSeaRoofSite.Reach || local.x < spec.X0 - KwSeaRoofSite.Reach || local.x > spec.X1 + KwSeaRoofSite.Reach)
            {
                return false;
            }
            // The side reach is taken at x clamped to the cabin's length, so points in the end
            // margin use the end's width.
            float left = KwCabinOutline.Reach(spec, spec.Left, Mathf.Clamp(local.x, spec.X0, spec.X1), spec.Top);
            float right = KwCabinOutline.Reach(spec, spec.Right, Mathf.Clamp(local.x, spec.X0, spec.X1), spec.Top);
            return local.y < left + KwSeaRoofSite.Reach && local.y > -right - KwSeaRoofSite.Reach;
        }

        // The roof site of one cabin piece.
        public static KwSeaRoofSite Of(int index, KwBpPiece piece, KwCabinSpec spec)
        {
            Vector3 origin = KwSeaApply.OnShip(piece, new Vector3(0f, 0f, spec.Top));
            // The origin keeps the piece's x and z but takes the roof's height.
            Vector3 fixedAt = new Vector3(piece.Position.x, origin.y, piece.Position.z);
            Quaternion yaw = KwSeaApply.Yaw(piece.Rotation);
            List<KwRoofSegment> segments = new List<KwRoofSegment>();
            foreach ((Vector3 a, Vector3 b, string from) in KwCabinRoofs.KitEdges(spec))
            {
                char letter = KwRoofRail.Letter(from);
                // Edges whose source has no rail letter are left out.
                if (letter == '?') continue;
                Vector2 Flat(Vector3 point)
                {
                    Vector3 kit = KwRoofFrame.ToKit(KwSeaApply.OnShip(piece, point), fixedAt, yaw);
                    return new Vector2(kit.x, kit.y);
                }
                segments.Add(new KwRoofSegment(letter, Flat(a), Flat(b)));
            }
            return new KwSeaRoofSite(index, fixedAt, yaw, segments);
        }

        // The cabin's rail on its edges, with a gap at each ladder standing here.
        public KwRoofRail Rail(KwBlueprint blueprint, float spacing, string on)
        {
            KwRoofRail rail = new KwRoofRail(spacing, on, Edges, new List<Vector2>());
            foreach (KwBpPiece piece in blueprint.Pieces)
            {
                if (piece.Prefab == "KW_gen_ladder")
                {
                    // A ladder that leaves no gap keeps the rail as it was.
                    rail = KwLadderGaps.WithGap(rail, this.Origin, this.Turn, piece.Position) ?? rail;
                }
            }
            return rail;
        }

        // The rail piece standing at this site's origin whose text reads, or -1.
        public int Railed(KwBlueprint blueprint)
        {
            for (int i = 0; i < blueprint.Pieces.Count; i++)
            {
                KwBpPiece piece = blueprint.Pieces[i];
                // Within 0.3 units of the origin (0.09 squared), and only a rail whose text reads
                // counts.
                if (KwRailStretches.IsRail(piece.Prefab) && (piece.Position - this.Origin).sqrMagnitude < 0.09f && KwRoofRail.TryParse(KwSeaPiece.Text(piece), out _))
                {
                    return i;
                }
            }
            return -1;
        }

        private static Vector2 Flat(Vector3 kit)
        {
            return new Vector2(kit.x, kit.y);
        }

        /// <summary>
        /// Weak keys let a dropped piece's cached spec be freed with it.
        /// </summary>
        private static readonly ConditionalWeakTable<KwBpPiece, KwCabinSpec> Specs = new ConditionalWeakTable<KwBpPiece, KwCabinSpec>();
    }
}
