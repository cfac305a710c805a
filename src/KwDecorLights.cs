using UnityEngine;

namespace Broadside
{
    /// <summary>Lanterns set on the pilings of a pier.</summary>
    public static class KwDecorLights
    {
        private const string Piece = "lanternpole";
        /// <summary>How near either end of a run a lantern may stand.</summary>
        private const float Ends = 0.3f;

        /// <summary>A lantern on the piling at a point along the run.</summary>
        public static bool OnPiling(KwDecorLayout layout, KwEdgeRun run,
            float t, int level)
        {
            KwDecorKind kind = KwDecorKind.Find(Piece);
            // Keeps 0.3 from either end, so a run of length 1 allows t from 0.3 to 0.7.
            if (kind == null || t < Ends || t > run.Length - Ends) return false;
            KwDecorGrid grid = layout.Area.Grid;
            Vector3 point = run.PointAt(grid, t);
            KwPierDeck deck = KwDecorMoorings.Deck(point);
            (Vector3, Quaternion)? over = deck == null
                ? null
                : KwDockMooring.Over(deck, point,
                    KwDecorMoorings.Planned(layout), kind.Name);
            if (!over.HasValue || !Open(grid, over.Value.Item1)) return false;
            int cell = run.CellAt(t);
            // The cell comes from the run at t, not from the seated point.
            var slot = new KwSlot(KwDecorPlace.Deck, cell, over.Value.Item1,
                grid.Dir(run.Out), true, grid.Cells[cell].Region);
            var plan = new KwDecorPlan(kind, over.Value.Item1,
                over.Value.Item2, slot, level);
            // Only spacing, rules and moorings are checked here, not the Fits check TryAdd uses.
            if (!KwDecorFitCheck.Spaced(layout.Area, plan, layout.Plans)
                || !KwDecorRules.Allowed(grid, plan)
                || !KwDecorMoorings.Clear(plan)) return false;
            layout.Plans.Add(plan);
            return true;
        }

        private static bool Open(KwDecorGrid grid, Vector3 at)
        {
            return grid.CellOf(at, out int cell)
                && !grid.Cells[cell].Has(KwCellMark.Clear | KwCellMark.Access);
        }

        /// <summary>A lantern that was pushed onto its piling.</summary>
        public static bool Seated(KwDecorPlan plan)
        {
            // The name must match exactly, the same one Find(Piece) looks for.
            return plan.Kind.Name == "BS_dock_lanternpole"
                && plan.Slot.Pushed;
        }
    }
}
