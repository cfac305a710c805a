using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public static class KwDecorStage
    {
        private const float Uneven = 1.2f;   // the standing pieces of one scene may differ this much in height
        /// <summary>
        /// Horizontal distance from the site's origin.
        /// </summary>
        private const float WallReach = 7f;
        /// <summary>
        /// Only the 12 nearest walls that qualify are tried.
        /// </summary>
        private const int WallTries = 12;

        /// <summary>
        /// Places a scene's pieces around its chosen site for a copy: standing pieces at their spot in
        /// the scene, hung pieces on the nearest wall that takes them. A piece with extra level that
        /// finds no place is left out. False when a piece without extra level finds no place or the
        /// standing pieces are too uneven; otherwise the plans and the scene's boxes are kept.
        /// </summary>
        public static bool Try(KwDecorLayout layout, KwSceneShape shape, int copy, KwSceneSite site)
        {
            var scene = shape.Scene;
            var frame = new KwSiteFrame(layout.Area.Grid, site.Cell, site.Dir, site.Mirror);
            var group = layout.Group(scene.Name);
            // Each later copy sits higher. For example, Level 1 with Later 2 puts copy 1 at ground
            // level 3.
            var ground = scene.Level + copy * scene.Later;
            var plans = new List<KwDecorPlan>();
            foreach (var piece in shape.Pieces)
            {
                // Capped at 5. For example, ground 4 with Extra 2 gives 5.
                var level = Mathf.Min(5, ground + piece.Member.Extra);
                var plan = piece.Stands
                    ? Standing(layout, frame, piece, level, group)
                    : OnWall(layout, frame, piece, level, group);
                // A null plan is dropped silently only when the piece has extra level.
                if (plan != null) plans.Add(plan);
                else if (piece.Member.Extra == 0) return false;
            }

            // On failure nothing has been added to the layout, because plans are kept only below.
            if (!Even(plans)) return false;

            layout.Plans.AddRange(plans);
            // These boxes are what KwSiteSearch.Free checks, so later scenes keep off this one.
            layout.Scenes.Add(new KwPlacedScene(scene.Id, frame.Origin, Room(shape, frame)));
            return true;
        }

        private static KwDecorPlan Standing(
            KwDecorLayout layout, KwSiteFrame frame, KwScenePiece piece, int level, int group)
        {
            var grid = layout.Area.Grid;
            var at = frame.World(piece.Member.X, piece.Member.Z);
            if (!grid.CellOf(at, out var cell)) return null;
            // The piece stands at the height of its cell, not at the height the frame gives.
            at.y = grid.Cells[cell].Y;
            var slot = new KwSlot(piece.Member.Place, cell, at, Vector3.zero, false, grid.Cells[cell].Region, 0f);
            var plan = new KwDecorPlan(
                piece.Kind, at, KwDecorPose.Free(frame.YawOf(piece.Member), layout.Dice), slot, level, group);
            return KwDecorFitCheck.Fits(layout.Area, plan, layout.Plans) ? plan : null;
        }

        /// <summary>
        /// A hung piece goes on a wall within reach of the site whose face looks toward it: the
        /// nearest walls are tried in turn and the first that fits is kept.
        /// </summary>
        private static KwDecorPlan OnWall(
            KwDecorLayout layout, KwSiteFrame frame, KwScenePiece piece, int level, int group)
        {
            var area = layout.Area;
            // A positive dot product means the wall's face looks toward the site; walls seen from
            // behind are skipped.
            var walls = area.Walls.FindAll(w => KwDecorLikes.Flat(w.Point - frame.Origin) <= WallReach &&
                Vector3.Dot(w.Normal, frame.Origin - w.Point) > 0f);
            walls.Sort((a, b) => KwDecorLikes.Flat(a.Point - frame.Origin)
                .CompareTo(KwDecorLikes.Flat(b.Point - frame.Origin)));
            for (var k = 0; k < Mathf.Min(WallTries, walls.Count); k++)
            {
                var cell = area.Grid.Cells[walls[k].Cell];
                var point = new Vector3(walls[k].Point.x, cell.Y, walls[k].Point.z);
                // The slot faces into the wall, opposite the wall's normal.
                var slot = new KwSlot(KwDecorPlace.Wall, walls[k].Cell, point, -walls[k].Normal, true,
                    cell.Region, 0f);
                var (at, rot) = KwDecorPose.Hung(slot, piece.Kind.Fit);
                var plan = new KwDecorPlan(piece.Kind, at, rot, slot, level, group);
                if (KwDecorFitCheck.Fits(area, plan, layout.Plans)) return plan;
            }
            return null;
        }

        private static bool Even(List<KwDecorPlan> plans)
        {
            // With no standing plans, high - low is negative and the check passes.
            var (low, high) = (float.MaxValue, float.MinValue);
            foreach (var plan in plans)
                if (plan.Slot.Place != KwDecorPlace.Wall)
                {
                    low = Mathf.Min(low, plan.Position.y);
                    high = Mathf.Max(high, plan.Position.y);
                }
            return high - low <= Uneven;
        }

        // Kept away from later scenes: the scene's rectangle with its margin, and each apron.
        private static List<KwDecorBox> Room(KwSceneShape shape, KwSiteFrame frame)
        {
            var boxes = new List<KwDecorBox> { frame.Box(shape.Bounds.Grow(shape.Scene.Margin)) };
            foreach (var (li, lj, ri, rj) in shape.Scene.Aprons)
                boxes.Add(frame.Box(new KwRect(li, lj, ri, rj)));
            return boxes;
        }
    }
}
