using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    /// <summary>One hook's place and turn, in the part's local
    /// space.</summary>
    public readonly struct KwShieldSlot
    {
        public KwShieldSlot(Vector3 at, Quaternion turn)
        {
            At = at;
            Turn = turn;
        }
        public Vector3 At { get; }
        public Quaternion Turn { get; }
    }

    /// <summary>
    /// Where a rail's shield hooks stand, as a pure function of its
    /// saved layout: the same layout always gives the same hooks in
    /// the same order, so the saved slot numbers keep pointing at the
    /// same hooks.
    /// <para>The run from the first station to the last is split into
    /// even spots about <see cref="Spacing"/> apart, on each drawn
    /// side. A spot where the rail is narrower than
    /// <see cref="Narrowest"/> has no hook.</para>
    /// <para>A hook stands <see cref="Up"/> above the rail's edge at
    /// its spot and <see cref="Out"/> off it along the side's outward
    /// normal, and is turned to face along that normal.</para>
    /// </summary>
    public static class KwShieldSlots
    {
        /// <summary>The spacing between hooks along the run, in
        /// metres.</summary>
        public const float Spacing = 1.2f;

        /// <summary>How far a hook stands off the rail's edge, along
        /// the side's outward normal.</summary>
        public const float Out = 0.02f;

        /// <summary>How high a hook stands above the rail's
        /// edge.</summary>
        public const float Up = 0.4f;
        /// <summary>
        /// Half-widths under this at a spot give no hook there.
        /// </summary>
        public const float Narrowest = 0.40f;

        /// <summary>Reads a saved layout into its hooks; a layout that
        /// does not read has none.</summary>
        public static List<KwShieldSlot> Of(string saved)
        {
            // A layout that fails to parse gives no hooks, so any saved slots draw nothing.
            if (!KwSpan.TryParse(saved, out KwSpan self))
                return new List<KwShieldSlot>();
            KwDef def = self.Def("rail");
            return Along(def.Stations,
                new Vector3(def.Pivot.x, 0f, def.Pivot.y),
                KwRailText.Sides(self.Rail));
        }

        /// <summary>The hooks along a run of stations.</summary>
        public static List<KwShieldSlot> Along(
            List<Station> st, Vector3 pivot, string sides = "lr")
        {
            return Spots(st, pivot, sides).ConvertAll((s) =>
                new KwShieldSlot(s.point, Quaternion.LookRotation(
                    s.normal, Vector3.up)));
        }

        /// <summary>The spot points alone.</summary>
        public static List<Vector3> Places(string saved)
        {
            if (!KwSpan.TryParse(saved, out KwSpan self))
                return new List<Vector3>();
            KwDef def = self.Def("rail");
            return Spots(def.Stations,
                new Vector3(def.Pivot.x, 0f, def.Pivot.y),
                KwRailText.Sides(self.Rail)).ConvertAll((s) => s.point);
        }

        /// <summary>Both sides of every drawn run; per side the run is
        /// split into even spots at about <see cref="Spacing"/>, each
        /// at the middle of its share - a short piece gets one spot,
        /// not none.</summary>
        private static List<
            (Vector3 point, Vector3 normal)> Spots(
            List<Station> st, Vector3 pivot, string sides)
        {
            var result = new List<(Vector3, Vector3)>();
            // Fewer than two stations gives no run.
            if (st.Count < 2) return result;
            float x0 = st[0].X;
            float len = st[st.Count - 1].X - x0;
            // A run under 0.6 m has no hook at all.
            int n = len < 0.6f ? 0 : Mathf.Max(1,
                Mathf.RoundToInt(len/Spacing));
            foreach (float side in KwRailing.Drawn(sides))
                for (int i = 0; i < n; i++)
                {
                    // Spots are counted per side over the same positions, so slot numbers run
                    // through every left spot before the right.
                    var spot = Place(st, x0 + (i + 0.5f)*len/n,
                        side, pivot);
                    // Narrow spots are skipped, which shifts every later slot number, so saved
                    // slots depend on the exact layout.
                    if (spot != null)
                        result.Add(spot.Value);
                }
            return result;
        }

        /// <summary>The hook spot at <paramref name="x"/> on one side,
        /// or null when the rail is too narrow there.</summary>
        internal static (Vector3 point, Vector3 normal)? Place(
            List<Station> st, float x, float side, Vector3 pivot)
        {
            // The stations bracketing x, and how far between they lie.
            int j = 0;
            while (j + 2 < st.Count && x > st[j + 1].X) j++;
            // The last half-width pair is the rail's top edge: x is the half-width and y the
            // height.
            Vector2 lo = Edge(st[j]), hi = Edge(st[j + 1]);
            float span = st[j + 1].X - st[j].X;
            // Coincident stations take the lower one rather than dividing by zero.
            float u = span < 0.0001f ? 0f : Mathf.Clamp01(
                (x - st[j].X)/span);
            Vector2 half = Vector2.Lerp(lo, hi, u);
            // Too narrow to stand on: no spot.
            if (half.x < Narrowest) return null;
            // The side's edge direction between the two stations, and
            // its outward normal.
            Vector2 pos = new Vector2(span, side*(hi.x - lo.x));
            // Mirroring by side makes the normal point outward on both sides.
            Vector2 normal = side*new Vector2(-pos.y, pos.x).normalized;
            return ValueTuple.Create(KwMesh.ToUnity(new Vector3(
                x, side*half.x, half.y + Up)
                + new Vector3(normal.x, normal.y, 0f)*Out - pivot),
                KwMesh.ToUnity(new Vector3(normal.x, normal.y, 0f)));
        }
        private static Vector2 Edge(Station s)
        {
            return s.Half[s.Half.Length - 1];
        }
    }
}
