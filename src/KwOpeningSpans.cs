using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// A run of face where an opening could fit: bounded by openings and
    /// ladders, and by the ends of the wall.
    public readonly struct KwFreeSpan
    {
        public KwFreeSpan (float lo, float hi, string loName, string hiName,
                           object section = null)
        {
            Lo = lo; Hi = hi; LoName = loName; HiName = hiName;
            Section = section;
        }
        public float Lo { get; }
        public float Hi { get; }
        public string LoName { get; }
        public string HiName { get; }
        /// Whatever the caller attaches to the stretch; null by default.
        public object Section { get; }
        public float Centre { get { return (Lo + Hi) / 2f; } }
        public float Length { get { return Hi - Lo; } }
    }

    /// Where along a wall there is room for another opening: between
    /// every existing opening and ladder, and up to the wall's ends.
    public static class KwOpeningSpans
    {
        public const string Rib = "the rib";
        public const string KeelEnd = "the keel end";
        const string Wall = "the end of the wall";

        /// Openings on other walls are ignored, and so is any the skip
        /// test picks out.
        public static List<KwFreeSpan> Of (KwOpeningSite site,
            float z0, float z1, IEnumerable<KwOpening> openings,
            IEnumerable<(float, float)> ladders,
            Func<KwOpening, bool> skip = null)
        {
            // Zero half and width give the raw allowed run with end clearance but no frame.
            var (start, end) = site.Allowed (0f, 0f, z0, z1);
            var blocked = Blocks (site, z0, z1, openings, skip);
            foreach (var (u0, u1) in ladders)
                blocked.Add ((u0 - 0.03f, u1 + 0.03f, "the ladder"));
            // Sorted by start so one sweep from the wall's start can find the gaps between blocks.
            blocked.Sort ((x, y) => x.Item1.CompareTo (y.Item1));
            var spans = new List<KwFreeSpan> ();
            string name = EndName (site, false);
            float at = start;
            foreach (var (lo, hi, open) in blocked) {
                if (lo >= end) break;
                // Gaps of 1 cm or less are not counted as stretches.
                if (lo > at + 0.01f)
                    spans.Add (new KwFreeSpan (at, lo, name, open));
                // Overlapping blocks only move the cursor forward, and the stretch's low name
                // follows whatever reached furthest.
                if (hi > at) { name = open; at = hi; }
            }
            if (end > at + 0.01f)
                spans.Add (new KwFreeSpan (at, end, name, EndName (site, true)));
            return spans;
        }

        /// What cuts the wall along this band: each opening's own frame;
        /// the ladders are added by the caller.
        static List<(float, float, string)> Blocks (KwOpeningSite site,
            float z0, float z1, IEnumerable<KwOpening> openings,
            Func<KwOpening, bool> skip)
        {
            var blocked = new List<(float, float, string)> ();
            foreach (var o in openings) {
                float ring = KwOpeningFrames.Width (o.Frame).Item1;
                // A doorway starts at its sill; other openings also have the frame ring below
                // them.
                float foot = o.IsDoorway ? o.Sill : o.Sill - ring;
                if (o.Wall != site.Wall || (skip != null && skip (o)) ||
                    Mathf.Max (foot, z0) >= Mathf.Min (o.Top + ring, z1))
                    continue;
                blocked.Add ((o.U0 - ring - 0.03f, o.U1 + ring + 0.03f,
                              Named (site, o)));
            }
            return blocked;
        }

        /// The free stretch a position falls in, if any.
        public static KwFreeSpan? At (List<KwFreeSpan> spans, float u)
        {
            foreach (var span in spans)
                if (u >= span.Lo - 0.001f && u <= span.Hi + 0.001f)
                    return span;
            return null;
        }

        /// The caption that explains a snapped centre.
        public static string Words (KwFreeSpan span)
        {
            if (span.LoName != span.HiName)
                return "Centred between " + span.LoName + " and " +
                       span.HiName;
            // Both ends named after the wall means the stretch runs from end to end.
            if (span.LoName == Wall) return "Centred on the wall";
            return "Centred between the two " +
                   span.LoName.Substring (4) + "s";
        }

        /// The name of an open end of the wall: for planking the keel end
        /// or the rib, otherwise the corner of a cabin's own wall or the
        /// plain end of the wall.
        static string EndName (KwOpeningSite site, bool far)
        {
            if (!site.Planking)
                return site.OwnWall ? "the corner" : Wall;
            var span = site.Span;
            // An end that the span leaves open is named after the keel end; otherwise it is the
            // rib.
            return span != null && !(far ? span.RibEnded : !span.TwoEnded)
                ? KeelEnd : Rib;
        }

        public static string Named (KwOpeningSite site, KwOpening o)
        {
            switch (o.Shape) {
                case "door": return o.HasDoor ? "the door" : "the doorway";
                case "round": return "the porthole";
                // A square in planking is a gunport; elsewhere it is a
                // window.
                case "square": return site.Planking ? "the gunport" : "the window";
                default: return "the window";
            }
        }
    }
}
