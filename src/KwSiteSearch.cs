using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Finds sites for one copy of a scene: every second cell of every second row is tried, the
    /// best-scoring sites are kept (one per stretch of the grid and facing), and then they are handed
    /// to the stage in turn until one of them takes.
    /// </summary>
    public sealed class KwSiteSearch : IKwDecorTask
    {
        /// <summary>
        /// At most 16 sites are kept, sorted from the highest score down; a better site pushes out
        /// the lowest.
        /// </summary>
        private const int Keep = 16;
        private const int Every = 2;
        private const int Near = 4;   // cells within which two sites facing alike count as one
        /// <summary>
        /// Each score gets a random amount below 1.5, so sites scoring within 1.5 of each other can
        /// swap order from one layout to the next.
        /// </summary>
        private const double Chance = 1.5;

        private readonly KwDecorLayout layout;
        private readonly KwSceneShape shape;
        private readonly int copy;
        private readonly List<KwSceneSite> best = new List<KwSceneSite>();
        private int tried;
        /// <summary>
        /// Rows and columns start at 1 and go up by 2, so cells 1, 3, 5 and so on are tried; row 0
        /// and column 0 never are.
        /// </summary>
        private int row = 1;

        public KwSiteSearch(KwDecorLayout layout, KwSceneShape shape, int copy)
        {
            this.layout = layout;
            this.shape = shape;
            this.copy = copy;
        }

        public bool Step()
        {
            var grid = layout.Area.Grid;
            // One row is searched per step, which spreads the search over many steps; false means
            // there is more to do.
            if (row < grid.N)
            {
                for (var col = 1; col < grid.N; col += Every) Consider(grid, grid.Index(col, row));
                row += Every;
                return false;
            }

            // Once every row is searched, the kept sites are tried best first, one per step.
            if (tried < best.Count) return KwDecorStage.Try(layout, shape, copy, best[tried++]);
            // True also when every kept site failed or none was found: the search ends and this
            // copy places nothing.
            return true;
        }

        // A walkable cell is tried facing the way its scene wants, plain and mirrored; a cell with no
        // such way is skipped.
        private void Consider(KwDecorGrid grid, int cell)
        {
            if (!KwDecorFields.Walks(grid.Cells[cell])) return;
            var dir = KwDecorFacing.Of(layout, shape.Scene.Facing, cell);
            // A direction of -1 means the cell has no front, and the loop does not run.
            for (var i = 0; dir >= 0 && i < 2; i++)
            {
                var frame = new KwSiteFrame(grid, cell, dir, i == 1);
                if (!KwDecorLikes.Meets(layout, shape, copy, frame) || !Room(grid, frame)) continue;
                Offer(new KwSceneSite(
                    cell, dir, i == 1,
                    KwDecorLikes.Score(layout, shape, frame) + layout.Dice.NextDouble() * Chance), grid);
            }
        }

        // The scene's rectangle with its margin must not overlap a scene placed already; each standing
        // ground piece without extra level needs clear cells under it, all inside the grid; each apron
        // needs walkable cells and must not overlap a placed scene either.
        private bool Room(KwDecorGrid grid, KwSiteFrame frame)
        {
            var fields = layout.Area.Fields;
            // Scenes that need land check the stricter Land table; all others check Ground.
            var free = (shape.Scene.Needs & KwNeed.Land) != 0 ? fields.Land : fields.Ground;

            if (!Free(frame.Box(shape.Bounds.Grow(shape.Scene.Margin)))) return false;
            foreach (var piece in shape.Pieces)
            {
                var (i0, j0, i1, j1) = frame.Cells(grid, piece.Rect);
                // Pieces with extra level are not checked here, because the stage may leave them
                // out.
                if (piece.Stands && piece.Member.Extra == 0
                    && piece.Member.Place == KwDecorPlace.Ground && !free.Clear(i0, j0, i1, j1, true))
                    return false;
            }
            foreach (var (li, lj, ri, rj) in shape.Scene.Aprons)
            {
                var apron = new KwRect(li, lj, ri, rj);
                var (i0, j0, i1, j1) = frame.Cells(grid, apron);
                var paths = shape.Scene.ApronWet ? fields.WalkWet : fields.Walk;
                if (!paths.Clear(i0, j0, i1, j1, false) || !Free(frame.Box(apron))) return false;
            }
            return true;
        }

        // No box kept by a scene placed so far overlaps the given one.
        private bool Free(KwDecorBox box)
        {
            foreach (var other in layout.Scenes)
                foreach (var used in other.Boxes)
                    if (used.Overlaps(box)) return false;
            return true;
        }

        private void Offer(KwSceneSite site, KwDecorGrid grid)
        {
            for (var i = 0; i < best.Count; i++)
                if (Close(best[i], site, grid))
                {
                    if (best[i].Score >= site.Score) return;   // an equal or better one came earlier
                    // Only the first close site is compared; the weaker one gives way to the new
                    // site.
                    best.RemoveAt(i);
                    break;
                }
            // The new site goes before the first lower score, so equal scores keep the order they
            // came in and the list stays sorted from the highest down.
            var at = best.FindIndex(b => b.Score < site.Score);
            best.Insert(at < 0 ? best.Count : at, site);
            if (best.Count > Keep) best.RemoveAt(best.Count - 1);
        }

        // Two sites facing the same way within a few cells of each other, along both axes, count as
        // one.
        private static bool Close(KwSceneSite a, KwSceneSite b, KwDecorGrid grid)
        {
            if (a.Dir != b.Dir) return false;
            // Cell % N is the column and Cell / N is the row. With N = 64, cells 130 and 196 are
            // columns 2 and 4 and rows 2 and 3, so they count as close.
            return Mathf.Abs(a.Cell % grid.N - b.Cell % grid.N) <= Near &&
                Mathf.Abs(a.Cell / grid.N - b.Cell / grid.N) <= Near;
        }
    }
}
