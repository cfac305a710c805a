using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// Plank cladding over the hull's sides and keel, and over the outer walls of cabins raised above it.
    public static class KwHullSkin
    {
        /// <summary>
        /// Sheets from this class are tagged with this name.
        /// </summary>
        public const string Name = "hull";
        private const float Off = 0.02f;
        private const float Stray = 0.035f;
        private const float Piece = 0.15f;
        private const float Apart = 0.12f;
        private const int Deepest = 3;
        /// <summary>
        /// The cache key folds the two end flags into one number (1 for the aft end, 2 for the fore
        /// end), so each combination of ends caches its own planking.
        /// </summary>
        public static IReadOnlyList<KwSkinBox> Planking(KwDef def, List<KwOpening> openings)
        {
            // An end gets its closing rib only where it has a rib and is not flat.
            bool before = def.RibStart && !def.FlatAft;
            bool after = def.RibEnd && !def.FlatFore;
            return KwSkinCache.Of(KwSkinCache.Key("planking",
                    (before ? 1 : 0) + (after ? 2 : 0), def.Stations, openings),
                () => Planking(def.Stations, openings, before, after));
        }

        private static List<KwSkinBox> Planking(List<Station> stations, List<KwOpening> openings, bool before, bool after)
        {
            List<KwSkinBox> boxes = new List<KwSkinBox>();
            List<Station> run = Spaced(stations);
            // One station makes no span to clad, so fewer than two gives an empty list.
            if (run.Count < 2)
                return boxes;
            List<KwSkinBore> bores = KwSkinOpenings.Of(openings);
            // Both sides stand 0.0125 off the surface; the keel sheet lies on it. The last
            // argument tags each sheet's boxes so openings can be cut per wall.
            Sheet(boxes, KwSkinSheet.Side(run, 1f, before, after, false), 0.0125f, bores, "p");
            Sheet(boxes, KwSkinSheet.Side(run, -1f, before, after, false), 0.0125f, bores, "s");
            Sheet(boxes, KwSkinSheet.Keel(run, before, after), 0f, bores, "");
            return boxes;
        }

        /// The same cladding over a cabin's outer walls, on each side that stands at the hull.
        public static IReadOnlyList<KwSkinBox> Raised(KwCabinSpec spec)
        {
            List<Station> raised = KwCabinShape.Raised(spec);
            List<KwOpening> openings = KwOpeningSurfaces.RaisedOpenings(spec);
            // Bit 1 is the left wall and bit 2 the right, so the cache tells apart cabins that
            // differ only in which sides meet the hull.
            int sides = (spec.Left.AtHull ? 1 : 0) + (spec.Right.AtHull ? 2 : 0);
            return KwSkinCache.Of(KwSkinCache.Key("raised", sides, raised, openings),
                () => Raised(spec, raised, openings));
        }

        private static List<KwSkinBox> Raised(KwCabinSpec spec, List<Station> raised, List<KwOpening> openings)
        {
            List<KwSkinBox> boxes = new List<KwSkinBox>();
            List<Station> run = Spaced(raised);
            // A cabin whose every station is no more than 0.01 tall has no wall to clad.
            if (run.Count < 2 || !run.Exists(s => s.Half[1].y - s.Half[0].y > 0.01f))
                return boxes;
            List<KwSkinBore> bores = KwSkinOpenings.Of(openings);
            if (spec.Left.AtHull)
                Sheet(boxes, KwSkinSheet.Side(run, 1f, false, false, true), 0.0125f, bores, "hl");
            if (spec.Right.AtHull)
                Sheet(boxes, KwSkinSheet.Side(run, -1f, false, false, true), 0.0125f, bores, "hr");
            return boxes;
        }

        // Drops stations that come closer than Apart behind the last kept one.
        public static List<Station> Spaced(List<Station> stations)
        {
            List<Station> run = new List<Station>();
            for (int i = 0; i < stations.Count; i++)
            {
                // The last station closes the run, so it replaces the last kept one when it comes too close.
                bool last = i == stations.Count - 1;
                // For example, with Apart 0.12 and stations at 0, 0.05, 0.2, 0.25, the run keeps
                // 0, 0.2 and then 0.25 in place of 0.2, since 0.25 is the last.
                if (run.Count == 0 || stations[i].X - run[run.Count - 1].X >= Apart)
                    run.Add(stations[i]);
                else if (last && run.Count > 1)
                    run[run.Count - 1] = stations[i];
            }
            return run;
        }

        private static void Sheet(List<KwSkinBox> boxes, KwSkinSheet sheet, float stand,
            List<KwSkinBore> bores, string wall)
        {
            List<KwSkinBox> whole = new List<KwSkinBox>();
            // Rows run up to the second to last crossing, because each row spans a crossing and
            // the one above it.
            for (int j = sheet.Low; j + 1 < sheet.Width; j++)
                for (int i = sheet.First; i < sheet.Last;)
                {
                    // A run longer than one cell is laid as a single box; a lone cell is instead
                    // fitted, and split if need be, by Patch.
                    int run = KwSkinRuns.Of(sheet, i, j, stand, Off, out KwSkinBox laid);
                    if (run > 1) whole.Add(laid);
                    else Patch(whole, sheet, new KwSkinPatch(i, j, 0f, 1f, 0f, 1f), stand, 0);
                    // The step is the run's length, which keeps cells from being laid twice. Each
                    // step must be at least one, or the loop never ends.
                    i += run;
                }

            // Openings are cut only after every box is laid, so one bore can cross boxes from
            // different runs.
            foreach (KwSkinBox box in whole)
                boxes.AddRange(KwSkinOpenings.Cut(box, bores, wall));
        }

        /// ---- Planks run down the sheet's own crossings -------------------
        public static void Patch(List<KwSkinBox> boxes, KwSkinSheet sheet, KwSkinPatch q, float stand, int depth)
        {
            Vector3 a = q.At(sheet, 0, 0), b = q.At(sheet, 0, 1), c = q.At(sheet, 1, 0), d = q.At(sheet, 1, 1);
            // Both pairs of opposite edges measured, across and along the patch.
            float across = Vector3.Distance(a, c) + Vector3.Distance(b, d);
            float along = Vector3.Distance(a, b) + Vector3.Distance(c, d);
            // Planks run the long way: strips when the patch is longer along than across.
            bool strips = along > across;
            // A patch on the top row that reaches the sheet's upper edge is offered a third lay too.
            bool top = q.J == sheet.Width - 2 && q.T1 >= 1;
            if (Laid(sheet, q, stand, strips ? 1 : 0, strips ? 0 : 1, top, out KwSkinBox laid, out bool fits) && fits)
            {
                boxes.Add(laid);
                return;
            }

            // Otherwise halve across the run with the shorter crossings.
            bool narrow = across >= 0.6f, tall = along >= 0.6f;
            bool cut = strips ? !narrow && tall : tall;
            // Halving stops after Deepest levels (three, so at most eight pieces per cell), or
            // once the chosen direction is under 0.6; the best lay found is kept even though it
            // misses.
            if (depth >= Deepest || !(cut ? tall : narrow))
            {
                boxes.Add(laid);
                return;
            }
            Patch(boxes, sheet, q.Half(cut, false), stand, depth + 1);
            Patch(boxes, sheet, q.Half(cut, true), stand, depth + 1);
        }

        private static bool Laid(KwSkinSheet sheet, KwSkinPatch q, float stand, int first, int second, bool top,
            out KwSkinBox best, out bool fits)
        {
            // The first lay is tried alone; failing that, all are ranked by their error.
            (float error, KwSkinBox box) one = Lay(sheet, q, stand, first), two, three;
            best = one.box; fits = one.error <= Stray;
            if (fits) return true;

            two = Lay(sheet, q, stand, second);
            three = top ? Lay(sheet, q, stand, 2) : (float.PositiveInfinity, default);
            // These three swaps sort the lays by error, lowest first.
            if (two.error < one.error) (two, one) = (one, two);
            if (three.error < two.error) (three, two) = (two, three);
            if (two.error < one.error) (two, one) = (one, two);
            best = one.box; fits = false;
            foreach ((float error, KwSkinBox box) in new[] { one, two, three })
                if (error <= Stray || (error < float.MaxValue && Close(sheet, q, box, stand)))
                    { best = box; fits = true; break; }
            // The result is false only when every lay failed. The best box is then a default box,
            // and Patch still adds it at the depth limit.
            return one.error < float.PositiveInfinity;
        }

        private static (float error, KwSkinBox box) Lay(KwSkinSheet sheet, KwSkinPatch q, float stand, int lay)
        {
            Vector3 a = q.At(sheet, 0, 0), b = q.At(sheet, 0, 1), c = q.At(sheet, 1, 0), d = q.At(sheet, 1, 1);
            if (!KwSkinFit.Of(a, b, c, d, sheet.Out(q.I, q.J), stand, lay, out KwSkinBox laid, out float error))
                return (float.PositiveInfinity, default);
            // Only a close fit is measured against the corners; a looser one ranks last but may still pass Close.
            return (error <= Off ? KwSkinFit.Over(laid, a, b, c, d) : float.MaxValue, laid);
        }

        private static bool Close(KwSkinSheet sheet, KwSkinPatch q, KwSkinBox box, float stand)
        {
            // The box's face sampled at its corners and edge midpoints against the sheet.
            Vector3 plane = KwSkinFit.Plane(box, stand);
            Vector3 along = box.Along * (box.Size.z / 2f), up = box.Up * (box.Size.y / 2f);
            // All eight points must lie within Stray of the sheet cell, or the box is turned down.
            foreach ((int u, int v) in Samples)
                if (!sheet.Near(plane + along * u + up * v, q.I, q.J, Stray))
                    return false;
            return true;
        }

        /// <summary>
        /// Four corners first, then the four edge midpoints, in units of half the box's size.
        /// </summary>
        private static readonly (int, int)[] Samples = { (-1, -1), (1, 1), (-1, 1), (1, -1), (0, -1), (0, 1), (-1, 0), (1, 0) };
    }

    /// A patch: a rectangle within one cell of a sheet, in the cell's own s and t.
    public readonly struct KwSkinPatch
    {
        public KwSkinPatch(int i, int j, float s0, float s1, float t0, float t1)
            { I = i; J = j; S0 = s0; S1 = s1; T0 = t0; T1 = t1; }
        public int I { get; }
        public int J { get; }
        public float S0 { get; }
        public float S1 { get; }
        public float T0 { get; }
        public float T1 { get; }

        /// A corner (s and t between 0 and 1) on the surface it lies on.
        public Vector3 At(KwSkinSheet sheet, float s, float t)
            => sheet.Point(I, J, Mathf.Lerp(S0, S1, s), Mathf.Lerp(T0, T1, t));

        /// One of this rectangle's halves: split in t when cut as strips, otherwise split in s.
        public KwSkinPatch Half(bool strips, bool second)
        {
            // The halves share the midpoint, so they tile the patch with no gap.
            float s = (S0 + S1) / 2f, t = (T0 + T1) / 2f;
            if (strips)
                return second ? new KwSkinPatch(I, J, S0, S1, t, T1) : new KwSkinPatch(I, J, S0, S1, T0, t);
            return second ? new KwSkinPatch(I, J, s, S1, T0, T1) : new KwSkinPatch(I, J, S0, s, T0, T1);
        }
    }
}
