using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Mooring posts along a quay: on a pier deck the post is posed over the deck's own piling, elsewhere it is pushed against the run's edge.</summary>
    public static class KwDecorMoorings
    {
        private const string Piece = "mooringpost";

        // how far above or below a deck's top a point may be and still stand on it
        private const float Level = 0.35f;

        private static int mask;
        /// <summary>
        /// The mask is looked up once and cached. A result of 0 is looked up again on every call.
        /// </summary>
        private static int Mask
        {
            get
            {
                // structure and terrain, vehicles and characters
                return mask == 0 ? mask = LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle", "character", "character_net", "character_noenv" }) : mask;
            }
        }

        private const float Shrink = 0.04f;

        /// <summary>
        /// Off a deck this falls back to a shore plan pressed against the run's edge. On a deck the
        /// pose is taken over the deck's piling, clear of posts already planned. Nothing is added
        /// unless every test passes.
        /// </summary>
        public static bool Post(KwDecorLayout layout, KwEdgeRun run, float t, int level)
        {
            KwDecorGrid grid = layout.Area.Grid;
            Vector3 at = run.PointAt(grid, t);
            KwPierDeck deck = KwDecorMoorings.Deck(at);
            if (deck == null)
            {
                return KwDecorQuay.Against(layout, run, t, KwDecorMoorings.Piece, KwDecorPlace.Shore, level, -1);
            }

            KwDecorKind kind = KwDecorKind.Find(KwDecorMoorings.Piece);
            (Vector3 position, Quaternion rotation)? pose = kind == null ? null : KwDockMooring.Over(deck, at, KwDecorMoorings.Planned(layout), kind.Name);
            if (pose == null)
            {
                return false;
            }

            int cell = run.CellAt(t);
            KwSlot slot = new KwSlot(KwDecorPlace.Shore, cell, pose.Value.position, grid.Dir(run.Out), true, grid.Cells[cell].Region);
            KwDecorPlan plan = new KwDecorPlan(kind, pose.Value.position, pose.Value.rotation, slot, level, -1);
            // Spacing, the grid rules and the physical overlap are all checked before adding, so
            // layout.Plans only ever gains fitting posts.
            if (!KwDecorFitCheck.Spaced(layout.Area, plan, layout.Plans) || !KwDecorRules.Allowed(grid, plan) || !KwDecorMoorings.Clear(plan))
            {
                return false;
            }

            layout.Plans.Add(plan);
            return true;
        }

        /// <summary>The pier deck this point stands on, whichever of them when two sit this near.</summary>
        public static KwPierDeck Deck(Vector3 point)
        {
            // The first deck found within 0.05 whose top is within Level of the point's height
            // wins.
            foreach (KwPierDeck deck in KwPierDeck.Near(point, 0.05f))
            {
                if (Mathf.Abs(point.y - deck.Top) <= KwDecorMoorings.Level)
                {
                    return deck;
                }
            }

            return null;
        }

        public static List<Vector3> Planned(KwDecorLayout layout)
        {
            // These are the positions of every planned piece that sits on a piling, so a new post
            // avoids them.
            return layout.Plans.FindAll(p => KwDockMooring.OnPiling(p.Kind.Name)).ConvertAll(p => p.Position);
        }

        /// <summary>
        /// This buffer is shared by every call, and each box reads at most 16 hits.
        /// </summary>
        private static readonly Collider[] found = new Collider[16];

        /// <summary>Nothing on the solid layers but the pier itself stands where the kind's boxes go.</summary>
        public static bool Clear(KwDecorPlan plan)
        {
            // The pose is raised by Lift so the deck's own top surface is not what the box meets.
            Matrix4x4 pose = Matrix4x4.TRS(plan.Position + Vector3.up * KwDecorMoorings.Lift, plan.Rotation, Vector3.one);
            foreach ((Matrix4x4 local, Vector3 centre, Vector3 size) in plan.Kind.Solids)
            {
                Matrix4x4 world = pose * local;
                // Each half side shrinks by 0.04 so surfaces that only touch do not count. A
                // 1-unit box tests with half 0.46, and no half side goes below 0.01.
                Vector3 half = Vector3.Max(Vector3.Scale(size * 0.5f, world.lossyScale) - Vector3.one * KwDecorMoorings.Shrink, Vector3.one * 0.01f);
                int count = Physics.OverlapBoxNonAlloc(world.MultiplyPoint3x4(centre), half, KwDecorMoorings.found, world.rotation, KwDecorMoorings.Mask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    // Any hit that is not part of a pier blocks the post.
                    if (KwDecorMoorings.found[i].GetComponentInParent<KwPier>() == null)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>How far the tested pose is raised off the deck.</summary>
        private const float Lift = 0.06f;
    }
}
