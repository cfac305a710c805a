using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>What the mast tops are made of: a crow's nest part way up,
    /// a cabin or a railed platform at the top, pegs up the mast below them,
    /// and the staff above.</summary>
    public static class KwMastTopShapes
    {
        /// <summary>
        /// Floor thickness: the nest slab hangs this far below the nest height. TopFloor does the
        /// same for the top deck.
        /// </summary>
        private const float Floor = 0.08f;
        private const float TopFloor = 0.1f;
        /// <summary>
        /// Radius of the nest posts and of the rails between them.
        /// </summary>
        private const float Post = 0.03f;
        /// <summary>Pegs run up the mast below the tops, this far apart.</summary>
        private const float PegEvery = 0.38f;
        /// <summary>
        /// How far a peg stands past the mast's surface on each side.
        /// </summary>
        private const float PegOut = 0.16f;
        /// <summary>The staff and its pennant stand above the top.</summary>
        private const float StaffFrom = 0.07f;
        /// <summary>
        /// Staff radius at its foot and at its head. StaffRadius must follow this same taper,
        /// because the pennant's hoist is fitted to it. StaffFoot also sizes the brackets and the
        /// cabin wall's cap.
        /// </summary>
        private const float StaffFoot = 0.035f;
        private const float StaffHead = 0.022f;

        /// <summary>
        /// Pegs are drawn only when some top exists, and they stop below the highest one.
        /// </summary>
        public static void Shape(MeshBuilder b, KwMastSpec mast)
        {
            KwMastTops tops = mast.Tops;
            if (tops.Nest) Nest(b, mast.Mast, tops.NestAt);
            if (tops.HasTop) Top(b, mast, tops);
            if (tops.Any) Pegs(b, mast.Mast, tops.Highest);
            if (tops.HasPennant) Staff(b, mast.Mast, tops.StaffTop(mast.Mast));
        }

        /// <summary>A round floor with posts and two rings of rail,
        /// braced out to the mast.</summary>
        private static void Nest(MeshBuilder b, float mast, float at)
        {
            float width = KwMastTops.NestRadius(mast);
            // Kept off the foot so the sides and the bottom read as two faces.
            float narrow = width - 0.04f;
            // The floor's top face sits at the nest height, and the slab hangs Floor below it.
            Slab(b, Circle(width, 16), at - Floor, at);
            // Eight posts, 45° apart and offset by half a step, so the first stands at 22.5°. Each
            // rises one unit to the top rail.
            for (int i = 0; i < 8; i++)
            {
                Vector3 along = Round(i * 45f + 22.5f, narrow);
                Solid.Log(b, along + new Vector3(0f, 0f, at), along + new Vector3(0f, 0f, at + 1f), Post, 6);
            }
            // Rails at half and full post height, on the posts' radius.
            foreach (float up in new[] { at + 0.5f, at + 1f })
                KwRound.Ring(b, new Vector3(0f, 0f, up), Vector3.forward, narrow, Post, 16, 5);
            // Four brackets, starting at 45°, meet the floor's underside three quarters of the way
            // out.
            Brackets(b, mast, at - Floor, 0.75f * width, 45f, 4);
        }

        /// <summary>The top deck: a cabin wall or the rail of a crow's nest,
        /// on two beams and braced to the mast.</summary>
        private static void Top(MeshBuilder b, KwMastSpec mast, KwMastTops tops)
        {
            float at = tops.TopAt;
            List<Vector2> rim = Outline(mast, tops);
            Slab(b, rim, at - TopFloor, at);
            // Top 1 is the railed platform; any other value gets the cabin wall.
            if (tops.Top == 1) Rail(b, rim, at);
            else Wall(b, rim, at);
            float to = KwMastTops.RadiusAt(mast.Mast, at);
            // The middle rim point is the far edge in both outlines: corner 2 of the square, or
            // the quarter point of the half round. rim[0].x is the mast side.
            float ahead = rim[rim.Count / 2].x;
            // Two beams, 0.1 wide and 0.12 deep, sit just outside the mast on either side and run
            // from the mast side to the far edge. Min and Max keep the box corners ordered
            // whichever way the top faces.
            foreach (float side in new[] { -(to + StaffFrom), to + StaffFrom })
                Solid.Box(b, new Vector3(Mathf.Min(ahead, rim[0].x), side - 0.05f, at - TopFloor - 0.12f),
                    new Vector3(Mathf.Max(ahead, rim[0].x), side + 0.05f, at - TopFloor));
            // Two brackets, 40° either side of the way the top reaches, meet the beams' underside
            // 0.7 of the way out.
            Brackets(b, mast.Mast, at - TopFloor - 0.12f, 0.7f * Mathf.Abs(ahead),
                KwMastTops.TopWay(mast) < 0f ? 180f : 0f, 2);
        }

        /// <summary>The top's outline, from the mast side out: a square for
        /// a railed top, a half round for a cabin.</summary>
        public static List<Vector2> Outline(KwMastSpec mast, KwMastTops tops)
        {
            // The sign of way picks which side of the mast the top reaches out on.
            float way = KwMastTops.TopWay(mast);
            float half = KwMastTops.TopHalf(mast.Mast);
            // The deck reaches 1.2 half-widths out, so a half-width of 0.5 gives 0.6.
            float clear = 1.2f * half;
            // The inner edge sits 0.02 inside the mast's face on the side away from the top, so
            // the deck spans the whole mast.
            float toMast = -way * (KwMastTops.RadiusAt(mast.Mast, tops.TopAt) - 0.02f);
            var outline = new List<Vector2> { new Vector2(toMast, -half) };
            // The square has four corners. Its last edge, back along the mast side, is closed by
            // Slab but gets no rail, because Rail and Wall never join the last point to the first.
            if (tops.Top == 1)
                outline.AddRange(new[]
                {
                    new Vector2(toMast + way * clear, -half),
                    new Vector2(toMast + way * clear, half), new Vector2(toMast, half),
                });
            else
                for (int i = 1; i <= 12; i++)
                {
                    // i runs from 1 to 12 over half a turn, so the last point lands back on the
                    // mast side at +half. The rim has 13 points.
                    float az = Mathf.PI * i / 12f;
                    outline.Add(new Vector2(toMast + way * clear * Mathf.Sin(az), -half * Mathf.Cos(az)));
                }
            return outline;
        }

        /// <summary>A rail up each free side, with a hand-bar at full height.</summary>
        private static void Rail(MeshBuilder b, List<Vector2> rim, float at)
        {
            for (int i = 0; i + 1 < rim.Count; i++)
            {
                Vector2 a = rim[i], to = rim[i + 1];
                // Posts stand at most 0.6 apart, with one at each end: a side 1.5 long gets 3
                // spans and 4 posts.
                int spans = Mathf.Max(1, Mathf.CeilToInt((to - a).magnitude / 0.6f));
                for (int s = 0; s <= spans; s++)
                {
                    Vector2 p = Vector2.Lerp(a, to, (float)s / spans);
                    Solid.Log(b, new Vector3(p.x, p.y, at), new Vector3(p.x, p.y, at + 0.9f), Post, 6);
                }
                foreach (float up in new[] { at + 0.45f, at + 0.9f })
                    Solid.Log(b, new Vector3(a.x, a.y, up), new Vector3(to.x, to.y, up), Post, 6);
            }
        }

        /// <summary>A low wall out to the wide end, closing the cabin round.</summary>
        private static void Wall(MeshBuilder b, List<Vector2> rim, float at)
        {
            for (int i = 0; i + 1 < rim.Count; i++)
            {
                Vector2 a = rim[i], to = rim[i + 1];
                var face = new List<Vector3>
                {
                    new Vector3(a.x, a.y, at), new Vector3(to.x, to.y, at),
                    new Vector3(to.x, to.y, at + 0.65f), new Vector3(a.x, a.y, at + 0.65f),
                };
                b.Polygon(face, Solid.Planar(face));
                // A log caps the top of each wall face.
                Solid.Log(b, new Vector3(a.x, a.y, at + 0.65f), new Vector3(to.x, to.y, at + 0.65f), StaffFoot, 6);
            }
        }

        /// <summary>Logs over from the mast to the foot of a deck, spread
        /// round it.</summary>
        private static void Brackets(MeshBuilder b, float mast, float under, float reach, float from,
            int count = 4)
        {
            // Bracket feet sit 0.7 below the deck, on the mast's surface at that height.
            float low = under - 0.7f;
            float near = KwMastTops.RadiusAt(mast, low);
            for (int i = 0; i < count; i++)
            {
                // Four brackets are spread 90° apart from `from`. Any other count puts the first
                // at from−40° and all the rest at from+40°.
                float az = count == 4 ? from + 90f * i : from + (i == 0 ? -40f : 40f);
                Solid.Log(b, Round(az, near) + new Vector3(0f, 0f, low),
                    Round(az, reach) + new Vector3(0f, 0f, under), StaffFoot, 6);
            }
        }

        /// <summary>Pegs across the mast, from the first deck up to just
        /// below the highest top.</summary>
        private static void Pegs(MeshBuilder b, float mast, float highest)
        {
            // Pegs start at 0.45 and stop 0.2 short of the highest top. With highest 2.0 they sit
            // at 0.45, 0.83, 1.21 and 1.59. A highest of 0.65 or less gets none.
            for (float at = 0.45f; at < highest - 0.2f; at += PegEvery)
            {
                float to = KwMastTops.RadiusAt(mast, at) + PegOut;
                // Each peg crosses the mast along y and stands out PegOut beyond it on both sides.
                Solid.Log(b, new Vector3(0f, -to, at), new Vector3(0f, to, at), 0.024f, 6);
            }
        }

        private static void Staff(MeshBuilder b, float mast, float top)
        {
            // The staff tapers from just above the mast top to its tip, then ends in a round cap
            // of radius 0.05, 0.05 high.
            KwRound.Taper(b, new Vector3(0f, 0f, mast + StaffFrom), new Vector3(0f, 0f, top), StaffFoot, StaffHead, 6);
            KwRound.Taper(b, new Vector3(0f, 0f, top), new Vector3(0f, 0f, top + 0.05f), 0.05f, 0.05f, 8);
        }

        /// <summary>
        /// This matches the taper drawn by Staff. InverseLerp clamps, so heights past either end
        /// give the foot or head radius; halfway up gives 0.0285.
        /// </summary>
        public static float StaffRadius(float mast, float top, float z) =>
            Mathf.Lerp(StaffFoot, StaffHead, Mathf.InverseLerp(mast + StaffFrom, top, z));

        /// <summary>A flat slab off a closed outline, with its edges as
        /// side faces.</summary>
        public static void Slab(MeshBuilder b, List<Vector2> outline, float low, float high)
        {
            var top = outline.ConvertAll(p => new Vector3(p.x, p.y, high));
            var bottom = outline.ConvertAll(p => new Vector3(p.x, p.y, low));
            // Both faces map plan position at half scale into UV.
            b.Polygon(top, top.ConvertAll(p => new Vector2(p.x, p.y) * 0.5f));
            b.Polygon(bottom, bottom.ConvertAll(p => new Vector2(p.x, p.y) * 0.5f));
            // The modulo closes the loop, so the last point joins the first.
            for (int i = 0; i < outline.Count; i++)
            {
                int j = (i + 1) % outline.Count;
                var edge = new List<Vector3> { bottom[i], bottom[j], top[j], top[i] };
                b.Polygon(edge, Solid.Planar(edge));
            }
        }

        /// <summary>Points round the mast, for the nest to rest on.</summary>
        public static List<Vector2> Circle(float radius, int points)
        {
            var outline = new List<Vector2>();
            for (int i = 0; i < points; i++)
            {
                Vector3 p = Round(360f * i / points, radius);
                outline.Add(new Vector2(p.x, p.y));
            }
            return outline;
        }

        /// <summary>
        /// Degrees run from +x toward +y in plan, at height zero; callers add the height.
        /// </summary>
        private static Vector3 Round(float degrees, float distance)
        {
            float az = degrees * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(az) * distance, Mathf.Sin(az) * distance, 0f);
        }
    }
}
