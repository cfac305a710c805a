using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public static class KwAnchorShapes
    {
        // Dimensions shared by the mesh and the checks, so the two agree.
        public const float Axle = 0.52f;           // the axle line the drum and flanges turn about
        public const float Drum = 0.095f;
        public const float Coiled = 0.191f;        // the surface a coiled rode packs flush against
        public const float FlangeIn = 0.335f;
        public const float FlangeOut = 0.37f;
        public const float Flange = 0.245f;
        public const float Length = 1.04f;
        private const float RingRadius = 0.075f;
        private const float RingBar = 0.016f;
        private const float ArmIn = 0.035f;
        private const float ArmOut = 0.032f;

        public static void Windlass(MeshBuilder b)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                Block(b, -0.34f, 0.34f, side * 0.38f, side * 0.54f, 0f, 0.08f);   // the base plate under each cheek
                Cheek(b, side);
                // The axle stub runs from inside each cheek out past it to the post.
                Solid.Log(b, new Vector3(0, side * 0.4f, Axle), new Vector3(0, side * 0.62f, Axle), 0.045f, 8);
                // A post outboard of each cheek, with a handle out from its top.
                Block(b, -0.03f, 0.03f, side * 0.6f, side * 0.64f, 0.49f, 0.82f);
                Solid.Log(b, new Vector3(0, side * 0.64f, 0.79f), new Vector3(0, side * 0.82f, 0.79f), 0.025f, 6);
            }
            // The drum spans the whole 0.8 between the cheeks' inner faces.
            Solid.Log(b, new Vector3(0, -0.4f, Axle), new Vector3(0, 0.4f, Axle), Drum, 10);
            foreach (float side in new[] { -1f, 1f })
                Solid.Log(b, new Vector3(0, side * FlangeIn, Axle), new Vector3(0, side * FlangeOut, Axle), Flange, 14);
            Block(b, -0.06f, 0.06f, -Axle, Axle, 0.8f, 0.88f);   // the bar across the cheeks' tops
        }

        private static void Cheek(MeshBuilder b, float side)
        {
            // Min and max order the two y bounds so the port cheek, with negative side, still gets
            // low below high.
            float low = Mathf.Min(side * 0.4f, side * Axle), high = Mathf.Max(side * 0.4f, side * Axle);
            Solid.Hexa(b, new Vector3[]
            {
                // The foot, wide on the base plate.
                new Vector3(-0.17f, low, 0.08f), new Vector3(0.17f, low, 0.08f),
                new Vector3(0.17f, high, 0.08f), new Vector3(-0.17f, high, 0.08f),
                // The head, narrower, up under the top bar.
                new Vector3(-0.1f, low, 0.8f), new Vector3(0.1f, low, 0.8f),
                new Vector3(0.1f, high, 0.8f), new Vector3(-0.1f, high, 0.8f)
            });
        }

        // A box between two corners, given in either order.
        private static void Block(MeshBuilder b, float x0, float x1, float y0, float y1, float z0, float z1)
            => Solid.Box(
                b,
                new Vector3(Mathf.Min(x0, x1), Mathf.Min(y0, y1), Mathf.Min(z0, z1)),
                new Vector3(Mathf.Max(x0, x1), Mathf.Max(y0, y1), Mathf.Max(z0, z1)));

        private static (Vector3 a, Vector3 b, Vector3 fluke) Arm(float s)
            => (new Vector3(0, 0, -0.98f), new Vector3(0, s * 0.24f, -0.94f), new Vector3(0, s * 0.38f, -0.7f));

        /// The anchor: a ring, a shank with a stock and a crown, and two arms ending in flukes.
        public static void Anchor(MeshBuilder b)
        {
            Ring(b);
            foreach (var (min, max) in Bars) Solid.Box(b, min, max);
            foreach (float side in new[] { -1f, 1f })
            {
                var (aboveRing, cusp, tip) = Arm(side);
                Solid.Log(b, aboveRing, cusp, ArmIn, 6);
                Solid.Log(b, cusp, tip, ArmOut, 6);
                Solid.Hexa(b, Fluke(tip, (tip - cusp).normalized));
            }
        }

        /// Points outlining the mesh above, so the solid's footprint is derived from the mesh and
        /// cannot come loose from it.
        public static List<Vector3> Points()
        {
            var points = new List<Vector3>();
            // Eight points are enough to outline the ring for a bounding footprint, taken at its
            // outer radius including the bar.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                const float r = RingRadius + RingBar;
                points.Add(new Vector3(r * Mathf.Cos(a), 0, r * Mathf.Sin(a)));   // the ring's outer edge
            }
            foreach (var (min, max) in Bars)
                for (int i = 0; i < 8; i++)
                    points.Add(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
            foreach (float side in new[] { -1f, 1f }) ArmPoints(points, side);
            return points;
        }

        private static void ArmPoints(List<Vector3> points, float s)
        {
            var (aboveRing, cusp, tip) = Arm(s);
            foreach (var start in new[] { aboveRing, cusp, tip })
                foreach (var across in new[] { Vector3.right, -Vector3.right, Vector3.forward, -Vector3.forward })
                    points.Add(start + across * ArmIn);
            points.AddRange(Fluke(tip, (tip - cusp).normalized));
        }

        private static void Ring(MeshBuilder b)
        {
            const int Bars = 8;
            for (int i = 0; i < Bars; i++)
            {
                float a = i * 2 * Mathf.PI / Bars, next = (i + 1) * 2 * Mathf.PI / Bars;
                Solid.Log(b, new Vector3(RingRadius * Mathf.Cos(a), 0, RingRadius * Mathf.Sin(a)),
                             new Vector3(RingRadius * Mathf.Cos(next), 0, RingRadius * Mathf.Sin(next)), RingBar, 5);
            }
        }

        /// A flat blade: two pairs of corners at adjacent stations, set across the plane of travel.
        private static Vector3[] Fluke(Vector3 tip, Vector3 along)
        {
            // The blade lies in the plane across x, so its normal is the cross of its run with x.
            Vector3 across = Vector3.right, flat = Vector3.Cross(along, across).normalized;
            Vector3 step = tip - along * 0.07f;
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = step + along * ((i % 4 == 1 || i % 4 == 2) ? 0.09f : -0.09f)
                                  + across * (i % 4 >= 2 ? 0.10f : -0.10f)
                                  + flat * (i >= 4 ? 0.015f : -0.015f);
            return corners;
        }

        /// The shank from the crown up to the ring, the stock across it below the ring, and the crown at its foot.
        private static readonly (Vector3 min, Vector3 max)[] Bars =
        {
            (new Vector3(-0.035f, -0.035f, -0.98f), new Vector3(0.035f, 0.035f, -0.07f)),
            (new Vector3(-0.36f, -0.03f, -0.18f), new Vector3(0.36f, 0.03f, -0.12f)),
            (new Vector3(-0.05f, -0.07f, -Length), new Vector3(0.05f, 0.07f, -0.95f)),
        };
    }
}
