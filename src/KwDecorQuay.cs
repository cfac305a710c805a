using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>A bare quayfront's furnishing: the heads' fittings, then posts, lights and fenders along each water edge, then the pilings.</summary>
    public static class KwDecorQuay
    {
        private const float PostFirst = 1.5f;
        private const float PostEvery = 7f;
        private const float LightFirst = 4.5f;
        private const float LightEvery = 11f;

        private const float Corner = 0.8f;

        private const float HeadWide = 2.4f;
        private const float BothWide = 4.6f;

        // kept inside the run's own edge, and where a hung piece begins
        private const float Inside = 0.05f;
        private const float Hang = 0.3f;

        private const float Clear = 1.6f;
        private const float Opposite = 0.5f;

        /// <summary>
        /// Order matters, since each piece is tested against the plans made before it. The heads'
        /// fittings claim their spots first, then posts, lights and fenders along each run, and the
        /// pilings come last.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<IKwDecorTask> Tasks(KwDecorLayout layout)
        {
            yield return new KwOnceTask(() => KwDecorHeads.Beacon(layout));
            yield return new KwOnceTask(() => KwDecorHeads.Bell(layout));
            yield return new KwOnceTask(() => KwDecorHeads.EndLight(layout));
            yield return new KwOnceTask(() => KwDecorHeads.Fishing(layout));

            // Only water-edge runs that are not tips get posts, lights and fenders.
            yield return new KwRunTask(layout, r => r.Water && !r.Tip, r => Along(layout, r, KwDecorQuay.Side(r, PostFirst, KwDecorQuay.PostEvery), KwDecorQuay.PostEvery, KwDecorQuay.Post));
            yield return new KwRunTask(layout, r => r.Water && !r.Tip, r => Along(layout, r, KwDecorQuay.Side(r, KwDecorQuay.LightFirst, KwDecorQuay.LightEvery), KwDecorQuay.LightEvery, KwDecorQuay.Light));
            yield return new KwRunTask(layout, r => r.Water && !r.Tip, r => KwDecorQuay.Fenders(layout, r));

            yield return new KwOnceTask(() => KwDecorHeads.Pilings(layout));
        }

        private static float Side(KwEdgeRun run, float first, float every)
        {
            // Runs facing out at 2 or more start half a rhythm later. For example, posts start at
            // 1.5 + 3.5 = 5 instead of 1.5.
            return run.Out >= 2 ? first + every / 2f : first;
        }

        private static void Along(KwDecorLayout layout, KwEdgeRun run, float first, float every, System.Func<KwDecorLayout, KwEdgeRun, float, bool> put)
        {
            // a run too short for its own rhythm to start carries what fits at its middle
            float start = run.Length < first + 0.4f ? run.Length / 2f : first;
            // Spots stop 0.4 short of the end. For example, a 10-long run gets posts at 1.5 and
            // 8.5.
            for (float t = start; t <= run.Length - 0.4f; t += every)
            {
                Nudged(layout, run, t, put);
            }
        }

        /// <summary>
        /// These offsets are tried in order, the exact spot first.
        /// </summary>
        private static readonly float[] Nudges = new[] { 0f, 0.5f, -0.5f, 1f, -1f };

        private static bool Post(KwDecorLayout layout, KwEdgeRun run, float t)
        {
            return KwDecorMoorings.Post(layout, run, t, 1);
        }

        private static bool Light(KwDecorLayout layout, KwEdgeRun run, float t)
        {
            return KwDecorLights.OnPiling(layout, run, t, 2);
        }

        private static void Fenders(KwDecorLayout layout, KwEdgeRun run)
        {
            // The fenders' start works out to 5 where posts start at 1.5, and to 8.5 % 7 = 1.5
            // where posts start at 5, so fenders fall between posts.
            for (float t = Side(run, 5f, PostEvery) % PostEvery; t <= run.Length - 1f; t += PostEvery)
            {
                Nudged(layout, run, t, Hung);
            }
        }

        /// <summary>Tries the spot and a few nudged ones beside it, stopping at the first that takes.</summary>
        private static bool Nudged(KwDecorLayout layout, KwEdgeRun run, float t, System.Func<KwDecorLayout, KwEdgeRun, float, bool> put)
        {
            foreach (float step in KwDecorQuay.Nudges)
            {
                if (put(layout, run, t + step))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>One piece against the run's ledge edge.</summary>
        public static bool Against(KwDecorLayout layout, KwEdgeRun run, float t, string piece, KwDecorPlace place, int level, int group = -1)
        {
            KwDecorPlan plan = Plan(layout, run, t, piece, place, level, group);
            if (plan == null)
            {
                return false;
            }

            layout.Plans.Add(plan);
            return true;
        }

        /// <summary>The plan itself, rather than a thing that adds it; null where it does not fit.</summary>
        public static KwDecorPlan Plan(KwDecorLayout layout, KwEdgeRun run, float t, string piece, KwDecorPlace place, int level, int group)
        {
            KwDecorKind kind = KwDecorKind.Find(piece);
            // No plan comes closer than 0.2 to either end of the run.
            if (kind == null || t < 0.2f || t > run.Length - 0.2f)
            {
                return null;
            }

            KwDecorGrid grid = layout.Area.Grid;
            int cell = run.CellAt(t);
            Vector3 back = grid.Dir(run.Out);
            Vector3 at = KwDecorWorld.Line(run.PointAt(grid, t), back, KwDecorQuay.Inside);
            KwSlot slot = new KwSlot(place, cell, at, back, true, grid.Cells[cell].Region, KwDecorQuay.Reach(run));
            (Vector3 position, Quaternion rotation) = KwDecorPose.Pushed(slot, kind.Fit, layout.Dice);
            KwDecorPlan plan = new KwDecorPlan(kind, position, rotation, slot, level, group);
            return KwDecorFitCheck.Fits(layout.Area, plan, layout.Plans) ? plan : null;
        }

        /// <summary>How far out from its edge this spot's fittings may stand: the open width of the run, less the clearance and half a block.</summary>
        public static float Reach(KwEdgeRun run)
        {
            // For example, width 4 gives 4 − 1.6 − 0.5 = 1.9, and the result is never negative.
            return Mathf.Max(0f, run.Width - KwDecorQuay.Clear - 0.5f);
        }

        private static bool Hung(KwDecorLayout layout, KwEdgeRun run, float t)
        {
            KwDecorKind kind = KwDecorKind.Find("fenders");
            // Fenders keep 1 from each end, matching the bound of the loop in Fenders.
            if (kind == null || t < 1f || t > run.Length - 1f)
            {
                return false;
            }

            KwDecorGrid grid = layout.Area.Grid;
            int cell = run.CellAt(t);
            Vector3 back = grid.Dir(run.Out);
            Vector3 at = KwDecorWorld.Line(run.PointAt(grid, t), back, KwDecorQuay.Hang);
            // A fender's back is the reverse of the run's outward direction.
            KwSlot slot = new KwSlot(KwDecorPlace.Edge, cell, at, -back, true, grid.Cells[cell].Region);
            (Vector3 position, Quaternion rotation) = KwDecorPose.Hung(slot, kind.Fit);
            return layout.TryAdd(new KwDecorPlan(kind, position, rotation, slot, 3, -1));
        }

        /// <summary>The two positions along a run where a head's corner fittings go.</summary>
        public static (float port, float stbd) Corners(KwEdgeRun run)
        {
            // For example, a run of length 5 gives 0.8 and 4.2.
            return (KwDecorQuay.Corner, run.Length - KwDecorQuay.Corner);
        }

        /// <summary>Whether the run is long enough for one corner fitting, or for both.</summary>
        public static bool Wide(KwEdgeRun run, bool both)
        {
            // One corner fitting needs 2.4 of length, and both need 4.6.
            return run.Length >= (both ? KwDecorQuay.BothWide : KwDecorQuay.HeadWide);
        }
    }
}
