using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The tier a planned piece takes, by what it stands on or near: a pier deck close by, the floor
    /// piece of its cell, or, on shore or water, the nearest pier deck further off.
    /// </summary>
    public static class KwDecorTiers
    {
        private const float OnDock = 1.5f;
        private const float NearDock = 12f;
        private const float Shore = 4f;   // a cell's water at most this deep counts as shore

        public static void Apply(KwDecorLayout layout)
        {
            var plans = layout.Plans;
            for (var i = 0; i < plans.Count; i++)
            {
                var def = plans[i].Kind.Def;
                // Plans already tiered, and kinds with no dock tiers, are left as they are.
                if (def.Tier != null || !KwDockTiers.Has(def.Id)) continue;
                if (Of(layout.Area.Grid, plans[i]) is not { } tier) continue;
                // The variant is looked up as the id plus "_" plus the tier id; if no such kind
                // exists, the plan is unchanged.
                var kind = KwDecorKind.Find(def.Id + "_" + tier.Id);
                if (kind != null) plans[i] = plans[i].As(kind);
            }
        }

        public static KwDockTier Of(KwDecorGrid grid, KwDecorPlan plan)
        {
            // Checked in order: a pier deck within 1.5 of the slot, then of the position, then the
            // floor of the cell, then the shore.
            if ((Nearest(plan.Slot.At, OnDock) ?? Nearest(plan.Position, OnDock)) is { } pier)
                return KwDockTiers.OfPier(pier.Material);

            var floor = Floor(grid, plan.Position) ?? Floor(grid, plan.Slot.At);
            if (floor != null) return Wood(floor);

            return Shored(grid, plan.Position)
                ? KwDockTiers.OfPier(Nearest(plan.Position, NearDock)?.Material)
                : null;
        }

        private static KwPierDeck Nearest(Vector3 at, float within)
        {
            KwPierDeck best = null;
            foreach (var deck in KwPierDeck.Near(at, within))
                if (best == null || deck.Distance(at) < best.Distance(at)) best = deck;
            return best;
        }

        private static Piece Floor(KwDecorGrid grid, Vector3 at) =>
            grid.CellOf(at, out var i) && grid.Cells[i].Kind == KwCellKind.Deck ? grid.Cells[i].Floor : null;

        // A floor's tier: a pier's own kind, else the core tier for hardwood, darkwood or log pieces.
        private static KwDockTier Wood(Piece floor)
        {
            if (floor.GetComponent<KwPier>() is { } pier) return KwDockTiers.OfPier(pier.Kind);
            var name = Utils.GetPrefabName(floor.gameObject);
            var wear = floor.GetComponent<WearNTear>();
            // && binds tighter than ||, so any hardwood piece, or any name containing darkwood or
            // _log, gives the core tier.
            return wear != null && wear.m_materialType == WearNTear.MaterialType.HardWood ||
                name.IndexOf("darkwood", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("_log", System.StringComparison.OrdinalIgnoreCase) >= 0
                    ? KwDockTiers.Core
                    : null;
        }

        // A water cell, or one with shallow water.
        private static bool Shored(KwDecorGrid grid, Vector3 at) =>
            grid.CellOf(at, out var i) && (grid.Cells[i].Kind == KwCellKind.Water || grid.Cells[i].Water <= Shore);
    }
}
