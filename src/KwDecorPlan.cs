/*
 * Holds one decoration's kind, pose, slot, level and group, and works out its footprint box once,
 * in the constructor, from the kind's fit through KwDecorFoot.Box.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>One decoration and where it goes.</summary>
    public sealed class KwDecorPlan
    {
        public KwDecorPlan(KwDecorKind kind, Vector3 position, Quaternion rotation, KwSlot slot, int level, int group = -1)
        {
            this.Kind = kind;
            this.Position = position;
            this.Rotation = rotation;
            this.Slot = slot;
            this.Level = level;
            this.Group = group;
            // The box is fixed here; Position and Rotation cannot change afterwards, and Level can
            // change without affecting it.
            this.Box = KwDecorFoot.Box(kind.Fit, position, rotation);
        }

        public KwDecorKind Kind { get; }

        /// <summary>Where the piece's origin goes.</summary>
        public Vector3 Position { get; }

        public Quaternion Rotation { get; }

        public KwSlot Slot { get; }

        public KwDecorBox Box { get; }

        public int Level { get; set; }

        /// <summary>All pieces of one scene share a group; -1 for none.</summary>
        public int Group { get; }

        public Piece.Requirement[] Cost => this.Kind.Piece.m_resources;

        /// <summary>
        /// Keeps pose, slot, level and group but builds a new plan, so the box follows the new
        /// kind's fit.
        /// </summary>
        public KwDecorPlan As(KwDecorKind kind)
        {
            return new KwDecorPlan(kind, this.Position, this.Rotation, this.Slot, this.Level, this.Group);
        }
    }
}
