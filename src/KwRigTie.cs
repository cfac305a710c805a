namespace Broadside
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Where a rope ties onto a hull: the kind of fitting, its seat, which way is out,
    /// and the end the rope runs to.  A deadeye also carries its strap down the hull
    /// and the upper end of its lanyard.
    /// </summary>
    public sealed class KwRigTie
    {
        /// <summary>A deadeye's height over its strap, and the rope's end past its lanyard.</summary>
        public const float Block = 0.065f;

        /// <summary>How far the lanyard runs from the deadeye toward the rope.</summary>
        public const float Lanyard = 0.3f;

        /// <summary>A deadeye's strap rides just over the timbers.</summary>
        public const float Over = 0.1f;

        private KwRigTie(
            KwTieKind kind,
            Vector3 seat,
            Vector3 outward,
            Vector3 end,
            KwBiomeTier tier)
        {
            this.Kind = kind;
            this.Seat = seat;
            this.Out = outward;
            this.End = end;
            this.Tier = tier;
        }

        public KwTieKind Kind
        {
            get;
        }

        public Vector3 Seat
        {
            get;
        }

        public Vector3 Out
        {
            get;
        }

        /// <summary>
        /// Out turned a quarter turn counterclockwise in the horizontal plane: Out (1,0,0) gives
        /// (0,1,0).
        /// </summary>
        public Vector3 Way => new(-this.Out.y, this.Out.x, 0f);

        public Vector3 End
        {
            get;
        }

        public KwBiomeTier Tier
        {
            get;
        }

        public bool OnRail
        {
            get;
            private set;
        }

        public List<Vector3> Strap { get; } = new();

        public Vector3 Upper
        {
            get;
            private set;
        }

        public static KwRigTie At(KwRigEdge edge, KwTieKind kind, Vector3 from)
        {
            // A deadeye is used whatever the edge; otherwise the order is rail, then roof, then
            // open deck.
            if (kind == KwTieKind.Deadeye)
            {
                return KwRigTie.Deadeye(edge, from);
            }
            if (edge.Railed)
            {
                return KwRigTie.Railed(edge);
            }

            // On a roof's edge an eyebolt stands 12cm in from the eave.
            if (edge.Roof != null)
            {
                return KwRigTie.Eyebolt(edge.At - (edge.Out * 0.12f), edge.Out, edge.Tier);
            }

            // On the open deck the cleat sits just inside the edge, its tip 5cm up.
            Vector3 seat = edge.At - (edge.Out * 0.0275f);
            return new KwRigTie(
                KwTieKind.Cleat,
                seat,
                edge.Out,
                seat + new Vector3(0f, 0f, 0.05f),
                edge.Tier);
        }

        /// <summary>An eyebolt at the given point, its tip 7.5cm above it.</summary>
        public static KwRigTie Eyebolt(Vector3 seat, Vector3 outward, KwBiomeTier tier)
        {
            return new KwRigTie(
                KwTieKind.Eyebolt,
                seat,
                outward,
                seat + new Vector3(0f, 0f, 0.075f),
                tier);
        }

        /// <summary>A cleat set on the mast's face at the end's height, facing in.</summary>
        public static KwRigTie OnMast(Vector3 end, float radius, KwBiomeTier tier)
        {
            Vector3 across = new Vector3(end.x, end.y, 0f);
            // When the end lies on the mast's axis, a fixed direction is used instead of
            // normalising a zero vector.
            Vector3 way = across.sqrMagnitude > 1e-6f ? across.normalized : Vector3.right;
            Vector3 seat = (way * radius) + new Vector3(0f, 0f, end.z);

            // The tip stands 5cm out from the mast and 1cm up.
            return new KwRigTie(
                KwTieKind.Cleat,
                seat,
                -way,
                seat + (way * 0.05f) + new Vector3(0f, 0f, 0.01f),
                tier)
            {
                OnRail = true,
            };
        }

        private static KwRigTie Railed(KwRigEdge edge)
        {
            // The rail cleat is set in 6cm on deck and 12cm on a roof; 0.74 is just under the 0.78
            // rail top.
            float set = edge.Roof == null ? 0.06f : 0.12f;
            Vector3 seat = edge.At - (edge.Out * set) + new Vector3(0f, 0f, 0.74f);

            // On the rail's top, the tip 5cm inboard and 1cm up.
            return new KwRigTie(
                KwTieKind.Cleat,
                seat,
                edge.Out,
                seat - (edge.Out * 0.05f) + new Vector3(0f, 0f, 0.01f),
                edge.Tier)
            {
                OnRail = true,
            };
        }

        private static KwRigTie Deadeye(KwRigEdge edge, Vector3 from)
        {
            // The strap stands just off the edge's face, over the rail where there is one.
            float away = edge.Face + 0.03f;
            // The rise of 0.78 matches the rail's height.
            float rise = edge.Railed ? 0.78f : 0f;
            Vector3 staple = edge.At + (edge.Out * away) + new Vector3(0f, 0f, rise + KwRigTie.Over);
            Vector3 seat = staple + new Vector3(0f, 0f, KwRigTie.Block);
            // The lanyard leads from the seat toward the rope's top.
            Vector3 fall = (from - seat).normalized;
            Vector3 upper = seat + (fall * KwRigTie.Lanyard);
            // The end is the seat plus (0.3 + 0.065) along the lanyard; with the rope's top
            // straight above a seat at z 1, the end is at z 1.365.
            KwRigTie tie = new KwRigTie(KwTieKind.Deadeye, seat, edge.Out, upper + (fall * KwRigTie.Block), edge.Tier)
            {
                Upper = upper,
            };
            // The strap's points run from the top down: staple, edge face, then the planking
            // below.
            tie.Strap.AddRange(new List<Vector3>
            {
                staple,
                edge.At + (edge.Out * away),

                // The strap ends on the planking below the edge.
                edge.Below + (edge.Out * 0.008f),
            });
            return tie;
        }
    }
}
