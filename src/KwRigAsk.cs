namespace Broadside
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>One tie search's question: the hull, the rope's top, its kind and the ties already taken.</summary>
    public readonly struct KwRigAsk
    {
        public KwRigAsk(KwRigShip ship, Vector3 from, KwTieKind kind, List<Vector3> taken)
        {
            this.Ship = ship;
            this.From = from;
            this.Kind = kind;
            this.Taken = taken;
        }

        public KwRigShip Ship
        {
            get;
        }

        public Vector3 From
        {
            get;
        }

        public KwTieKind Kind
        {
            get;
        }

        public List<Vector3> Taken
        {
            get;
        }

        public KwRigTie At(KwRigEdge edge)
        {
            return KwRigTie.At(edge, this.Kind, this.From);
        }

        /// <summary>Whether no tie already taken ends within 25cm of this one.</summary>
        public bool Free(KwRigTie tie)
        {
            Vector3 end = tie.End;
            // A null Taken list means nothing is taken yet; the 25cm distance equals
            // KwRigTies.Spacing.
            return this.Taken == null
                   || !this.Taken.Exists(p => (p - end).sqrMagnitude < KwRigTies.Spacing * KwRigTies.Spacing);
        }

        public bool Clear(KwRigTie tie)
        {
            return KwRigClear.Clear(this.Ship, this.From, tie.End);
        }
    }
}
