/*
 * KwRigPiece describes one rig-bearing blueprint piece (mast, bowsprit, cap or rudder). It holds
 * the main spar in kit coordinates, sail layouts, cost and sailing figures, and converts between
 * kit and ship space using the piece's position and rotation. Spar maps a part number to the spar
 * it names, building yard, boom and gaff spars from the sail layouts on request. Static helpers
 * place lashings, hoops and lacings along a sail. KwRigParts keeps the pieces KwRigPieceRead
 * returns, keyed by blueprint index, and pieces read as null are left out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public sealed class KwRigPiece
    {
        public const string MastKind = "mast";

        public const string SpritKind = "bowsprit";

        public const string CapKind = "cap";

        public const string RudderKind = "rudder";

        /// <summary>
        /// The piece's index in the blueprint, used as the key in KwRigParts.
        /// </summary>
        public int Index { get; }

        public string Kind { get; }

        public KwBpPiece Piece { get; }

        public KwRigSpar Main { get; }

        public List<KwSailLayout> Sails { get; } = new List<KwSailLayout>();

        public KwMastSpec Mast { get; set; }

        public KwCapSpec? Cap { get; set; }

        public KwRudderTier Tier { get; set; }

        public KwRudderFit Fit { get; set; }

        public List<(string, int)> Cost { get; set; } = new List<(string, int)>();

        /// <summary>
        /// -1 while no mast was found for a bowsprit.
        /// </summary>
        public int Foremast { get; set; } = -1;

        /// <summary>
        /// -1, 0 or 1 from which way the piece faces along ship forward.
        /// </summary>
        public float Way { get; set; }

        public float JibPower { get; set; }

        public float JibHalf { get; set; }

        public bool IsMast
        {
            get { return Kind == MastKind; }
        }

        public KwRigPiece(int index, string kind, KwBpPiece piece, KwRigSpar main)
        {
            Index = index;
            Kind = kind;
            Piece = piece;
            Main = main;
        }

        /// <summary>
        /// Kit axes are first turned into Unity axes, then rotated and moved by the piece's
        /// placement; ToKit undoes this.
        /// </summary>
        public Vector3 ToShip(Vector3 kit)
        {
            return Piece.Position + Piece.Rotation * KwMesh.ToUnity(kit);
        }

        public Vector3 ToKit(Vector3 ship)
        {
            return KwMesh.ToKit(Back * (ship - Piece.Position));
        }

        /// <summary>
        /// The conjugate, which equals the inverse rotation when Piece.Rotation is unit length.
        /// </summary>
        public Quaternion Back
        {
            get
            {
                return new Quaternion(-Piece.Rotation.x, -Piece.Rotation.y,
                    -Piece.Rotation.z, Piece.Rotation.w);
            }
        }

        public Matrix4x4 Matrix
        {
            get { return Matrix4x4.TRS(Piece.Position, Piece.Rotation, Vector3.one); }
        }

        // The spar a part index names - where a notch cut in it is kept.
        // -1 is the main spar (mast or bowsprit), N the Nth sail's yard,
        // N + 100 its boom, N + 200 its gaff.  Null names a sail no longer there.
        public KwRigSpar? Spar(int part)
        {
            // For example, part 102 gives item 2 and base 100, the boom of sail 2 if that sail is
            // fore-and-aft. Part 305 finds no base and ends in null, as does any negative part
            // other than -1. A gaff exists only for Shape 2 sails and is built at f = 1.
            if (part == -1)
            {
                return Main;
            }
            int item = part % 100, base100 = part - item;
            if (item < 0 || item >= Sails.Count)
            {
                return null;
            }
            KwSailLayout s = Sails[item];
            if (base100 == 0)
            {
                return s.Square ? Yard(s, item) : (KwRigSpar?)null;
            }
            if (s.Square)
            {
                return null;
            }
            if (base100 == 100)
            {
                return BoomOf(s, item);
            }
            return base100 == 200 && s.Spec.Shape == 2 ? GaffOf(s, item, 1f) : (KwRigSpar?)null;
        }

        /// <summary>
        /// Centred on (YardX, 0, At) and spanning ±(Width/2 + 0.25) along y. A 4-wide sail gives
        /// ends at y = ±2.25, so the yard is 4.5 long.
        /// </summary>
        public static KwRigSpar Yard(KwSailLayout s, int i)
        {
            Vector3 mid = new Vector3(s.YardX, 0f, s.At);
            Vector3 half = new Vector3(0f, s.Width / 2f + 0.25f, 0f);
            return new KwRigSpar(i, mid - half, mid + half,
                s.Spar * 0.55f, s.Spar * 0.55f, s.Spar, 8);
        }

        public static KwRigSpar BoomOf(KwSailLayout s, int i)
        {
            // Runs along -x at the sail's height, from the mast surface out to 0.2 past the sail's
            // width, narrowing to 70% of its radius.
            return new KwRigSpar(100 + i, new Vector3(-s.Radius, 0f, s.At),
                new Vector3(-s.Width - 0.2f, 0f, s.At),
                s.Spar, s.Spar * 0.7f, 0f, 8);
        }

        public static KwRigSpar GaffOf(KwSailLayout s, int i, float f)
        {
            // Starts at the sail head on the cloth origin and runs toward the peak, 0.2 past it.
            var (head, peak) = KwSailCanvas.Top(s, f);
            Vector3 mast = s.ClothOrigin + head;
            Vector3 along = (peak - head).normalized;
            return new KwRigSpar(200 + i, mast, mast + along * ((peak - head).magnitude + 0.2f),
                s.Spar * 0.9f, s.Spar * 0.6f, 0f, 8);
        }

        // The rows of lashings along a yard, as distances from its ends - one
        // every 45cm, so however wide the sail is they keep one spacing and
        // the one per area keeps its own (their mid heights are in the kit).
        public static List<float> Lashings(KwSailLayout s)
        {
            List<float> ats = new List<float>();
            // Width 4 gives round(8.89) = 9 rows spaced 0.444, with the first at 0.25 + 0.222 =
            // 0.472. The 0.25 is the yard's overhang past the sail edge. Narrow sails still get at
            // least 3 rows.
            int count = Mathf.Max(3, Mathf.RoundToInt(s.Width / 0.45f));
            for (int i = 0; i < count; i++)
            {
                ats.Add(0.25f + (i + 0.5f) * s.Width / count);
            }
            return ats;
        }

        // The rings along a fore and aft sail's luff, nearest the foot - each
        // hoops the mast about its point.
        public static List<float> Hoops(KwSailLayout s)
        {
            List<float> ats = new List<float>();
            // Rings start 0.35 above the foot and come every 0.6 while below 0.05 short of the
            // luff's top, each recorded 0.1 higher. With At 1 and luff 2, the loop gives 1.35,
            // 1.95 and 2.55, recorded as 1.45, 2.05 and 2.65.
            for (float luff = s.At + 0.35f; luff < s.At + KwSailShapes.Luff(s) - 0.05f;
                luff += 0.6f)
            {
                ats.Add(luff + 0.1f);
            }
            return ats;
        }

        // The lacings along a boom - outboard of the mast, outward from it.
        public static List<float> Lacing(KwSailLayout s)
        {
            List<float> ats = new List<float>();
            // Each value is the distance along the boom from the mast surface. With Width 2 and
            // Radius 0.1, along runs -0.45, -0.95, -1.45, -1.95, giving 0.35, 0.85, 1.35 and 1.85.
            for (float along = -0.45f; along > -s.Width; along -= 0.5f)
            {
                ats.Add(-along - s.Radius);
            }
            return ats;
        }

        public string Called
        {
            get
            {
                // Any kind not listed reads as the rudder.
                switch (Kind)
                {
                    case MastKind:
                        return "The mast";
                    case SpritKind:
                        return "The bowsprit";
                    case CapKind:
                        return "The post cap";
                }
                return "The rudder";
            }
        }
    }

    public sealed class KwRigParts
    {
        public List<KwRigPiece> Pieces { get; } = new List<KwRigPiece>();

        /// <summary>
        /// Keyed by blueprint index, which can differ from a piece's position in Pieces.
        /// </summary>
        private readonly Dictionary<int, KwRigPiece> byIndex =
            new Dictionary<int, KwRigPiece>();

        public KwRigPiece Get(int index)
        {
            return byIndex.TryGetValue(index, out KwRigPiece piece) ? piece : null;
        }

        public static KwRigParts Of(KwBlueprint blueprint)
        {
            KwRigParts parts = new KwRigParts();
            for (int i = 0; i < blueprint.Pieces.Count; i++)
            {
                KwRigPiece piece = KwRigPieceRead.Of(blueprint, i);
                if (piece != null)
                {
                    parts.Pieces.Add(piece);
                    parts.byIndex[i] = piece;
                }
            }
            return parts;
        }
    }
}
