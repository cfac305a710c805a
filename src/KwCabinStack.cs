using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>Cabins standing one on another: which stands on which, the rail on
    /// a roof, what rides on a roof, and the ladders between decks.</summary>
    public static class KwCabinStack
    {
        /// <summary>
        /// Ordinal, case-sensitive names of boat parts that never ride on a roof.
        /// </summary>
        private static readonly HashSet<string> Fixed = new HashSet<string>(StringComparer.Ordinal)
        {
            Part("keel"), Part("rib"), Part("planking"), Part("deck"), Part("rail"), Part("cap"), Part("bowsprit"), "KW_ship"
        };

        private static string Part(string tool) { return "KW_gen_" + tool; }

        /// <summary>How far above a cabin's roof a piece may sit and still ride on it,
        /// and how far above a roof a ladder's end may sit and still meet it.</summary>
        public const float OnTop = 0.12f, LadderTop = 0.15f;

        /// <summary>How far a ladder's top may sit out from the cabin it climbs.</summary>
        public const float LadderEdge = 0.35f;

        private const float Line = 0.05f, Level = 0.03f;

        /// <summary>How much of the floor above must lie over the one below for the
        /// lower cabin to count as the one standing under it.</summary>
        private const float Overlap = 0.05f;

        /// <summary>How far a ladder's foot may sit out from the cabin it stands on.</summary>
        public const float LadderFoot = 0.15f;

        /// <summary>How close a roof rail must sit to a cabin's roof origin.</summary>
        private const float Railed = 0.3f;

        /// <summary>How far a riding piece may sit out from the roof.</summary>
        private const float Out = 0.05f;

        public static bool Stands(KwStackPart upper, KwStackPart lower)
        {
            if (upper == lower || upper.Cabin == null || lower.Cabin == null)
                return false;
            // Cabins must face the same way, within about 2.6 degrees.
            if (Vector3.Dot(upper.Forward, lower.Forward) < 0.999f)
                return false;
            Vector3 offset = upper.Position - lower.Position;
            KwStackFrame frame = lower.At.Frame;
            // The upper origin must lie within 0.05 sideways and in height of the lower one.
            if (Mathf.Abs(Vector3.Dot(offset, frame.Left)) > 0.05f || Mathf.Abs(offset.y) > 0.05f)
                return false;
            // The upper floor must meet the lower top within Level (0.03).
            if (Mathf.Abs(upper.Cabin.Floor + offset.y - lower.Cabin.Top) > Level)
                return false;
            float fore = Vector3.Dot(offset, frame.Forward);
            // Along-axis overlap of the two footprints must exceed 0.05, so an end-to-end touch
            // does not count.
            return Mathf.Min(fore + upper.Cabin.X1, lower.Cabin.X1) - Mathf.Max(fore + upper.Cabin.X0, lower.Cabin.X0) > Overlap;
        }

        /// <summary>The cabin standing under one, or null on the hull itself.</summary>
        public static KwStackPart Under(KwStackPart cabin, List<KwStackPart> parts)
        {
            // The first cabin that qualifies is returned, in list order.
            return parts.Find(delegate (KwStackPart lower) { return Stands(cabin, lower); });
        }

        /// <summary>The rail set around a cabin's roof.</summary>
        public static KwStackPart Railing(KwStackPart cabin, List<KwStackPart> parts)
        {
            // Roof origin is the cabin position raised to its roof height.
            Vector3 origin = new Vector3(cabin.Position.x, cabin.At.Top, cabin.Position.z);
            return parts.Find(delegate (KwStackPart part) { return part.RoofRail != null && (part.Position - origin).sqrMagnitude < Railed * Railed; });
        }

        /// <summary>The pieces riding on a cabin's roof.</summary>
        public static List<KwStackPart> Standing(KwStackPart cabin, List<KwStackPart> parts)
        {
            KwCabinAt at = cabin.At;
            return parts.FindAll(delegate (KwStackPart part) { return Rides(part) && at.OnRoof(part.Position, Out, OnTop); });
        }

        /// <summary>A piece that can ride on a roof: not a cabin, a roof rail, a
        /// ladder, a part of the boat itself, a house part or a rudder.</summary>
        public static bool Rides(KwStackPart part)
        {
            return part.Cabin == null && part.RoofRail == null && !part.IsLadder && !Fixed.Contains(part.Prefab) && !KwHouses.IsPart(part.Prefab) && !part.Prefab.StartsWith("KW_rudder_", StringComparison.Ordinal);
        }

        /// <summary>A ladder's two ends: top at the piece, foot its length straight
        /// down, nudged slightly along its forward.</summary>
        public static (Vector3, Vector3) Ends(KwStackPart ladder)
        {
            // Foot is Length straight below the top, moved 0.065 along forward.
            return (ladder.Position, ladder.Position + ladder.Forward * 0.065f + Vector3.down * ladder.Length);
        }

        /// <summary>The cabin a ladder's top meets, or null short of the roof.</summary>
        public static KwStackPart TopOn(KwStackPart ladder, List<KwStackPart> cabins)
        {
            return cabins.Find(delegate (KwStackPart cabin) { return cabin.At.OnRoof(ladder.Position, LadderEdge, LadderTop); });
        }

        /// <summary>The cabin a ladder's foot stands on, or null where it climbs
        /// from the hull itself.</summary>
        public static KwStackPart FootOn(KwStackPart ladder, List<KwStackPart> cabins)
        {
            Vector3 foot = Ends(ladder).Item2;
            // Foot uses the tighter 0.15 edge, while the top allows 0.35.
            return cabins.Find(delegate (KwStackPart cabin) { return cabin.At.OnRoof(foot, LadderFoot, LadderTop); });
        }
    }
}
