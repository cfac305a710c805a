/*
 * Judges a scene's site in two steps, both measured at points given by the site frame: Meets is a
 * hard gate and Score a soft preference. Meets turns a site down if any need flag set on the scene
 * is unmet, then rejects a lone piece placed near a plan of the same kind, and a repeat copy
 * placed too near an earlier copy of its scene. Score adds a weight for each like flag that holds.
 * All distances here ignore height, and water and step values are read from the grid cell the
 * point falls in.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>Placement tastes: tests that forbid things and scores that prefer things.</summary>
    public static class KwDecorLikes
    {
        private const float FrontWater = 1.5f;
        private const float SlipWater = 3f;
        private const float SlipDock = 6f;
        private const float NearWater = 14f;
        private const float QuayReach = 7f;
        private const float YardReach = 12f;
        private const float Beside = 14f; // this near another scene is a pair; far is two scenes
        private const float Twin = 16f;
        private const int PathFront = 5;
        private const int BackWall = 6;
        private const int NearPath = 8;

        public static bool Meets(KwDecorLayout layout, KwSceneShape shape, int copy, KwSiteFrame frame)
        {
            KwNeed need = shape.Scene.Needs;
            KwDecorArea area = layout.Area;
            // A point half a unit beyond the scene's front, used by the water and path needs.
            Vector3 front = frame.World(0f, shape.Front + 0.5f);
            if ((need & KwNeed.WaterFront) != 0 && KwDecorLikes.Water(area, front) > FrontWater)
            {
                return false;
            }

            // A slip far from water still passes when the dry dock box lies within SlipDock of the
            // front point; with no dry dock only the water test counts.
            if ((need & KwNeed.Slip) != 0 && KwDecorLikes.Water(area, front) > SlipWater && !(area.DryDock is KwDecorBox box && box.Distance(front) <= SlipDock))
            {
                return false;
            }

            if ((need & KwNeed.NearWater) != 0 && KwDecorLikes.Water(area, frame.Origin) > NearWater)
            {
                return false;
            }

            // With no quay entries Nearest returns float.MaxValue, so this need then fails.
            if ((need & KwNeed.Quay) != 0 && KwDecorLikes.Nearest(area.Entries, frame.Origin) > QuayReach)
            {
                return false;
            }

            if ((need & KwNeed.PathFront) != 0 && !KwDecorLikes.Within(area.Fields.PathSteps, area.Grid, front, PathFront))
            {
                return false;
            }

            // a single piece of a kind already placed close by is not placed again
            if (shape.Pieces.Count == 1 && KwDecorLikes.Twinned(layout, shape.Pieces[0].Kind, frame.Origin))
            {
                return false;
            }

            // The first copy skips the spacing test; later copies need every placed scene with the
            // same id at least Apart away, and with none placed NearestScene gives float.MaxValue,
            // which passes.
            return copy == 0 || KwDecorLikes.NearestScene(layout, shape.Scene.Id, frame.Origin) >= shape.Scene.Apart;
        }

        private static bool Twinned(KwDecorLayout layout, KwDecorKind kind, Vector3 at)
        {
            foreach (KwDecorPlan plan in layout.Plans)
            {
                // Kinds are matched by reference, so only the same kind object counts as a twin.
                if (ReferenceEquals(plan.Kind, kind) && KwDecorLikes.Flat(plan.Position - at) < Twin)
                {
                    return true;
                }
            }

            return false;
        }

        private static float NearestScene(KwDecorLayout layout, string id, Vector3 at)
        {
            float best = float.MaxValue;
            foreach (KwPlacedScene placed in layout.Scenes)
            {
                if (placed.Id == id)
                {
                    best = Mathf.Min(best, KwDecorLikes.Flat(placed.At - at));
                }
            }

            return best;
        }

        public static double Score(KwDecorLayout layout, KwSceneShape shape, KwSiteFrame frame)
        {
            KwLike likes = shape.Scene.Likes;
            KwDecorArea area = layout.Area;
            Vector3 frontAt = frame.Origin;
            // A point half a unit inside the scene's back edge, used only by the back-to-wall
            // like.
            Vector3 back = frame.World(0f, shape.Back - 0.5f);
            // The terms are independent and simply added: a scene liking Yard and Quay, near a
            // yard and 7.5 from the nearest entry, gets 3 + 3 * (1 - 7.5 / 15) = 4.5.
            return (KwDecorLikes.Has(likes, KwLike.Yard) && KwDecorLikes.NearYard(area, frontAt) ? 3.0 : 0.0)
                + (KwDecorLikes.Has(likes, KwLike.BackToWall) && KwDecorLikes.Within(area.Fields.WallSteps, area.Grid, back, BackWall) ? 1.5 : 0.0)
                + (KwDecorLikes.Has(likes, KwLike.Dry) ? KwDecorLikes.Dry(KwDecorLikes.Water(area, frontAt)) : 0.0)
                + (KwDecorLikes.Has(likes, KwLike.Central) ? -0.06 * KwDecorLikes.Flat(frontAt - area.Fields.Heart) : 0.0)
                + (KwDecorLikes.Has(likes, KwLike.Outskirts) ? KwDecorLikes.Outskirts(area, frontAt) : 0.0)
                + (KwDecorLikes.Has(likes, KwLike.High) ? 2.0 * (frontAt.y - area.Fields.Low) / Mathf.Max(1f, area.Fields.High - area.Fields.Low) : 0.0)
                + (KwDecorLikes.Has(likes, KwLike.Entrance) ? KwDecorLikes.Close(KwDecorLikes.Nearest(area.Fields.Entrances, frontAt), YardReach, 3.0) : 0.0)
                + (KwDecorLikes.Has(likes, KwLike.Path) && KwDecorLikes.Within(area.Fields.PathSteps, area.Grid, frontAt, NearPath) ? 1.5 : 0.0)
                + (KwDecorLikes.Has(likes, KwLike.Quay) ? KwDecorLikes.Close(KwDecorLikes.Nearest(area.Entries, frontAt), 15f, 3.0) : 0.0)
                + (KwDecorLikes.Has(likes, KwLike.Wet) && KwDecorLikes.Water(area, frontAt) < 8f ? 1.0 : 0.0)
                + KwDecorLikes.BesideScore(layout, shape.Scene.Beside, frontAt);
        }

        private static bool Has(KwLike likes, KwLike like)
        {
            return (likes & like) != 0;
        }

        private static double Dry(float water)
        {
            // Water 3 gives -3, water 5 gives -1, and water 7 or more gives nothing.
            return water < 4f ? -3.0 : water < 7f ? -1.0 : 0.0;
        }

        private static double Outskirts(KwDecorArea area, Vector3 at)
        {
            Vector2 coord = area.Grid.Coords(at);
            // The smallest of the four grid-coordinate gaps to the border, halved: coordinates (3,
            // 40) in a grid with N of 64 give min(3, 40, 61, 24) * 0.5 = 1.5, which is within 5,
            // so the 2.0 bonus applies.
            float edge = Mathf.Min(Mathf.Min(coord.x, coord.y), Mathf.Min(area.Grid.N - coord.x, area.Grid.N - coord.y)) * 0.5f;
            return 0.08 * KwDecorLikes.Flat(at - area.Fields.Heart) + (edge <= 5f ? 2.0 : 0.0);
        }

        private static double Close(float distance, float reach, double most)
        {
            // Falls linearly from most at zero distance to 0 at reach: distance 6, reach 12 and
            // most 3 give 1.5.
            return distance >= reach ? 0.0 : most * (1.0 - distance / reach);
        }

        private static double BesideScore(KwDecorLayout layout, string id, Vector3 at)
        {
            return id == null ? 0.0 : KwDecorLikes.Close(KwDecorLikes.NearestScene(layout, id, at), Beside, 2.5);
        }

        public static bool NearYard(KwDecorArea area, Vector3 at)
        {
            if (area.DryDock is KwDecorBox box && box.Distance(at) <= YardReach)
            {
                return true;
            }

            // Without a dry dock near enough, a yard point within 14 flat units is needed; no
            // yards gives float.MaxValue and so false.
            return KwDecorLikes.Nearest(area.Yards, at) <= 14f;
        }

        public static float Water(KwDecorArea area, Vector3 at)
        {
            // Points off the grid read as water 16, which is beyond every water threshold used
            // here.
            return !area.Grid.CellOf(at, out int cell) ? 16f : area.Grid.Cells[cell].Water;
        }

        private static bool Within(int[] steps, KwDecorGrid grid, Vector3 at, int most)
        {
            // A negative step count is treated as not within, whatever most is.
            return grid.CellOf(at, out int cell) && steps[cell] >= 0 && steps[cell] <= most;
        }

        public static float Nearest(System.Collections.Generic.List<Vector3> points, Vector3 at)
        {
            float best = float.MaxValue;
            foreach (Vector3 point in points)
            {
                best = Mathf.Min(best, KwDecorLikes.Flat(point - at));
            }

            return best;
        }

        public static float Flat(Vector3 d)
        {
            return Mathf.Sqrt((d.x * d.x) + (d.z * d.z));
        }
    }
}
