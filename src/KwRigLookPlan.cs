/*
 * KwRigLookPlan.Of reads one piece's condition into three lists: spars whose original triangles
 * are removed, hoop rings to remove, and KwRigSparDraw spans to redraw. The condition covers the
 * fall height, notches on the main spar and on square yards, and lost hoops on fore-and-aft sails.
 * Keeps and High have the triangle-predicate shape that KwRigDamageMesh.Kept takes. Keeps drops a
 * triangle whose corners all lie in one cut spar or on one lost hoop, and High picks out triangles
 * above the break. Whole is true when none of this applies.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // Which cut places, notches, snapped ends and lost hoops to draw: the
    // condition the ship data holds, turned into orders the picture factory
    // obeys.
    public sealed class KwRigLookPlan
    {
        /// <summary>
        /// Tolerance handed to KwRigSpar.Holds when deciding a corner lies within a cut spar.
        /// </summary>
        private const float Inside = 0.004f;

        /// <summary>
        /// Half-width of the band around a hoop ring, both along z and across its radius.
        /// </summary>
        private const float HoopTube = 0.036f;

        public List<KwRigSpar> Cut { get; } = new List<KwRigSpar>();

        /// <summary>
        /// Each entry is a ring's z in kit space and its radius about the mast axis.
        /// </summary>
        public List<(float, float)> Hoops { get; } = new List<(float, float)>();

        public List<KwRigSparDraw> Spars { get; } = new List<KwRigSparDraw>();

        public KwRigPiece Piece { get; }

        /// <summary>
        /// The break height along the main spar, taken from the fall mark's A; null while the piece
        /// stands.
        /// </summary>
        public float? Fall { get; private set; }

        public bool Whole
        {
            get { return Cut.Count == 0 && Hoops.Count == 0 && !Fall.HasValue; }
        }

        private KwRigLookPlan(KwRigPiece piece)
        {
            Piece = piece;
        }

        /// <summary>
        /// A cap gets only its Fall. Its notches and sails are not read. Other pieces take the main
        /// spar first, then each sail: a square sail's yard, or a fore-and-aft sail's hoops.
        /// </summary>
        public static KwRigLookPlan Of(KwRigPiece piece, KwRigCondition condition)
        {
            KwRigLookPlan plan = new KwRigLookPlan(piece)
            {
                Fall = condition.FallOf(piece.Index)?.A
            };
            if (piece.Kind == KwRigPiece.CapKind)
            {
                return plan;
            }
            plan.Main(condition.Notches(piece.Index, -1));
            for (int i = 0; i < piece.Sails.Count; i++)
            {
                if (piece.Sails[i].Square)
                {
                    plan.Yard(condition, i);
                }
                else
                {
                    plan.Ringed(piece.Sails[i], condition.Sail(piece.Index, i));
                }
            }
            return plan;
        }

        /// <summary>
        /// With no notches and no fall, the spar keeps its original triangles. A notched spar that
        /// stands is redrawn whole. A fallen one is split at the break, clamped 0.05 from each end:
        /// with length 6 and fall 7, the cut is at 5.95. The lower span is ragged at its top, and
        /// the upper span is ragged at its foot and marked high.
        /// </summary>
        private void Main(List<KwRigMark> notches)
        {
            KwRigSpar spar = Piece.Main;
            if (notches.Count == 0 && !Fall.HasValue)
            {
                return;
            }
            Cut.Add(spar);
            if (!Fall.HasValue)
            {
                Spars.Add(new KwRigSparDraw(spar, notches, 0f, spar.Length,
                    false, false, false));
                return;
            }
            float cut = Mathf.Clamp(Fall.Value, 0.05f, spar.Length - 0.05f);
            Spars.Add(new KwRigSparDraw(spar, notches, 0f, cut, false, true, false));
            Spars.Add(new KwRigSparDraw(spar, notches, cut, spar.Length,
                true, false, true));
        }

        /// <summary>
        /// Only notched yards are redrawn. A negative YardBreak means unbroken. Otherwise only one
        /// side of the break is drawn: YardSide &gt; 0 keeps 0..break, ragged at its end, and
        /// anything else keeps break..end, ragged at its start. A yard is high when its middle is
        /// above the mast's fall.
        /// </summary>
        private void Yard(KwRigCondition condition, int i)
        {
            List<KwRigMark> notches = condition.Notches(Piece.Index, i);
            if (notches.Count == 0)
            {
                return;
            }
            KwRigSpar spar = KwRigPiece.Yard(Piece.Sails[i], i);
            KwSailHurt sail = condition.Sail(Piece.Index, i);
            Cut.Add(spar);
            bool high = Fall.HasValue && Rises(spar.At(spar.Length / 2f));
            if (sail.YardBreak < 0f)
            {
                Spars.Add(new KwRigSparDraw(spar, notches, 0f, spar.Length,
                    false, false, high));
                return;
            }
            if (sail.YardSide > 0)
            {
                Spars.Add(new KwRigSparDraw(spar, notches, 0f,
                    sail.YardBreak, false, true, high));
            }
            else
            {
                Spars.Add(new KwRigSparDraw(spar, notches, sail.YardBreak,
                    spar.Length, true, false, high));
            }
        }

        /// <summary>
        /// Ring positions are paired with lost-hoop flags up to the shorter list. KwRigPiece.Hoops
        /// adds 0.1 to each position, and the 0.1 taken off here undoes it.
        /// </summary>
        private void Ringed(KwSailLayout s, KwSailHurt hurt)
        {
            List<float> rings = KwRigPiece.Hoops(s);
            for (int i = 0; i < rings.Count && i < hurt.Hoops.Length; i++)
            {
                if (hurt.Hoops[i])
                {
                    Hoops.Add((rings[i] - 0.1f, s.Radius + 0.05f));
                }
            }
        }

        private bool Rises(Vector3 kit)
        {
            return Fall.HasValue && Piece.Main.Along(kit) > Fall.Value;
        }

        /// <summary>
        /// A triangle is dropped only when all three corners fall in the same cut spar or on the
        /// same hoop, so a triangle straddling an edge is kept.
        /// </summary>
        public bool Keeps(Vector3 a, Vector3 b, Vector3 c)
        {
            foreach (KwRigSpar spar in Cut)
            {
                if (spar.Holds(a, Inside) && spar.Holds(b, Inside) && spar.Holds(c, Inside))
                {
                    return false;
                }
            }
            foreach ((float z, float radius) in Hoops)
            {
                if (Hoop(a, z, radius) && Hoop(b, z, radius) && Hoop(c, z, radius))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks that the point is within HoopTube of the ring's height and of its radius around
        /// the z axis.
        /// </summary>
        private static bool Hoop(Vector3 p, float z, float radius)
        {
            return Mathf.Abs(p.z - z) < HoopTube &&
                Mathf.Abs(new Vector2(p.x, p.y).magnitude - radius) < HoopTube;
        }

        // True of what stands above the break, compared per triangle.
        public bool High(Vector3 a, Vector3 b, Vector3 c)
        {
            // Once fallen, every triangle of a cap counts as high. For other pieces the triangle's
            // centroid is tested against the fall height.
            return Fall.HasValue && (Piece.Kind == KwRigPiece.CapKind ||
                Rises((a + b + c) / 3f));
        }
    }

    // One spar's stuff: the stretch of it wood and rope is drawn along (in its
    // own measure), the notches there and where the end to either end of that
    // stretch is a snapped end staying rather than being cut the way a chip is.
    public readonly struct KwRigSparDraw
    {
        public KwRigSpar Spar { get; }

        public List<KwRigMark> Notches { get; }

        public float From { get; }

        public float To { get; }

        public bool RaggedFrom { get; }

        public bool RaggedTo { get; }

        public bool High { get; }

        /// <summary>
        /// Depends only on the spar's part and span. For example, Part -1 with From 0 and To 3.2
        /// gives -7919 + 320 = -7599.
        /// </summary>
        public int Seed
        {
            get { return Spar.Part * 7919 + Mathf.RoundToInt((From + To) * 100f); }
        }

        /// <summary>
        /// `raggedFrom` and `raggedTo` mark which ends of the span are snapped; `high` marks a span
        /// above a fall.
        /// </summary>
        public KwRigSparDraw(KwRigSpar spar, List<KwRigMark> notches,
            float from, float to, bool raggedFrom, bool raggedTo, bool high)
        {
            Spar = spar;
            Notches = notches;
            From = from;
            To = to;
            RaggedFrom = raggedFrom;
            RaggedTo = raggedTo;
            High = high;
        }
    }
}
