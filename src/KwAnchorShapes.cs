using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>The shapes of the windlass and the anchor: the meshes they are
    /// built from and the points that outline the anchor.</summary>
    public static class KwAnchorShapes
    {
        /// <summary>Height of the axle.</summary>
        public const float Axle = 0.52f;

        /// <summary>Radius of the drum.</summary>
        public const float Drum = 0.095f;

        /// <summary>Radius of the drum with the rode coiled on it.</summary>
        public const float Coiled = 0.191f;

        /// <summary>Inner face of a flange, off the centreline.</summary>
        public const float FlangeIn = 0.335f;

        /// <summary>Outer face of a flange, off the centreline.</summary>
        public const float FlangeOut = 0.37f;

        /// <summary>Radius of a flange.</summary>
        public const float Flange = 0.245f;

        /// <summary>
        /// Same as the depth of the Pull bar's lowest face, z −1.04.
        /// </summary>
        public const float Length = 1.04f;

        /// <summary>
        /// RingRadius plus RingBar gives the 0.091 outline reach used in Points.
        /// </summary>
        private const float RingRadius = 0.075f;

        private const float RingBar = 0.016f;

        /// <summary>
        /// ArmIn also sets the spread of the outline points at every joint, including the tip.
        /// </summary>
        private const float ArmIn = 0.035f;

        private const float ArmOut = 0.032f;

        /// <summary>Base, cheeks, axle, handles, drum, flanges and top bar.</summary>
        public static void Windlass(MeshBuilder b)
        {
            foreach (float s in new[] { -1f, 1f })
            {
                // Every part is placed by s, so both sides mirror across the centreline.
                Block(b, -0.34f, 0.34f, s * 0.38f, s * 0.54f, 0f, 0.08f);
                Cheek(b, s);
                Solid.Log(b, new Vector3(0f, s * 0.4f, Axle),
                    new Vector3(0f, s * 0.62f, Axle), 0.045f, 8);
                Block(b, -0.03f, 0.03f, s * 0.6f, s * 0.64f, 0.48999998f, 0.82f);
                Solid.Log(b, new Vector3(0f, s * 0.64f, 0.78999996f),
                    new Vector3(0f, s * 0.82f, 0.78999996f), 0.025f, 6);
            }

            Solid.Log(b, new Vector3(0f, -0.4f, Axle), new Vector3(0f, 0.4f, Axle), Drum, 10);

            foreach (float s in new[] { -1f, 1f })
            {
                Solid.Log(b, new Vector3(0f, s * FlangeIn, Axle),
                    new Vector3(0f, s * FlangeOut, Axle), Flange, 14);
            }

            // The bar across the top.
            Block(b, -0.06f, 0.06f, -0.52f, 0.52f, 0.8f, 0.88f);
        }

        // One cheek, narrowing from the base up past the axle.
        static void Cheek(MeshBuilder b, float s)
        {
            // Min and Max keep low below high for s = -1 as well, so Hexa's corner order stays the
            // same on both sides.
            float low = Mathf.Min(s * 0.4f, s * Axle);
            float high = Mathf.Max(s * 0.4f, s * Axle);

            Solid.Hexa(b, new[]
            {
                new Vector3(-0.17f, low, 0.08f), new Vector3(0.17f, low, 0.08f),
                new Vector3(0.17f, high, 0.08f), new Vector3(-0.17f, high, 0.08f),
                new Vector3(-0.1f, low, 0.8f), new Vector3(0.1f, low, 0.8f),
                new Vector3(0.1f, high, 0.8f), new Vector3(-0.1f, high, 0.8f)
            });
        }

        static void Block(MeshBuilder b, float x0, float x1, float y0, float y1,
            float z0, float z1)
        {
            // Bounds may be passed in either order. For example, s = -1 gives y0 −0.38 and y1
            // −0.54.
            Solid.Box(b, new Vector3(Mathf.Min(x0, x1), Mathf.Min(y0, y1), Mathf.Min(z0, z1)),
                new Vector3(Mathf.Max(x0, x1), Mathf.Max(y0, y1), Mathf.Max(z0, z1)));
        }

        /// <summary>
        /// The arm runs head, then bend, then tip. It lies in the y–z plane and is mirrored by s.
        /// </summary>
        static (Vector3 head, Vector3 bend, Vector3 tip) Arm(float s)
        {
            return (
                new Vector3(0f, 0f, -0.98f),
                new Vector3(0f, s * 0.24f, -0.94f),
                new Vector3(0f, s * 0.38f, -0.70f));
        }

        /// <summary>The anchor: ring, bars, and two arms each ending in a fluke.</summary>
        public static void Anchor(MeshBuilder b)
        {
            Ring(b);

            foreach (var (lo, hi) in Bars)
                Solid.Box(b, lo, hi);

            foreach (float s in new[] { -1f, 1f })
            {
                var (head, bend, tip) = Arm(s);

                Solid.Log(b, head, bend, ArmIn, 6);
                Solid.Log(b, bend, tip, ArmOut, 6);
                Solid.Hexa(b, Fluke(tip, (tip - bend).normalized));
            }
        }

        public static List<Vector3> Points()
        {
            var points = new List<Vector3>();

            // The ring: eight corners on its outer edge.
            for (int i = 0; i < 8; i++)
            {
                // The outline ring lies in the x–z plane, like the mesh ring, with a corner every
                // 45°.
                float a = i * Mathf.PI / 4f;
                float reach = 0.091000006f;

                points.Add(new Vector3(reach * Mathf.Cos(a), 0f,
                    reach * Mathf.Sin(a)));
            }

            foreach (var (lo, hi) in Bars)
            {
                // Bit 0 picks x, bit 1 picks y and bit 2 picks z, which gives all eight corners of
                // the bar.
                for (int i = 0; i < 8; i++)
                    points.Add(new Vector3(
                        (i & 1) == 0 ? lo.x : hi.x,
                        (i & 2) == 0 ? lo.y : hi.y,
                        (i & 4) == 0 ? lo.z : hi.z));
            }

            foreach (float s in new[] { -1f, 1f })
                ArmPoints(points, s);

            // That is 72 points: 8 from the ring, 24 from the bars and 20 for each arm.
            return points;
        }

        /// <summary>An arm's points: around each of its joints, then its fluke.</summary>
        static void ArmPoints(List<Vector3> points, float s)
        {
            var (head, bend, tip) = Arm(s);

            foreach (var p in new[] { head, bend, tip })
            foreach (var off in new[]
            {
                Vector3.right, -Vector3.right, Vector3.forward, -Vector3.forward
            })
                points.Add(p + off * ArmIn);

            points.AddRange(Fluke(tip, (tip - bend).normalized));
        }

        private static readonly (Vector3 lo, Vector3 hi)[] Bars =
        {
            // Stock.
            (new Vector3(-0.035f, -0.035f, -0.98f),
                new Vector3(0.035f, 0.035f, -0.07f)),
            // Throw.
            (new Vector3(-0.36f, -0.03f, -0.18f),
                new Vector3(0.36f, 0.03f, -0.12f)),
            // Pull.
            (new Vector3(-0.05f, -0.07f, -1.04f),
                new Vector3(0.05f, 0.07f, -0.95f))
        };

        static void Ring(MeshBuilder b)
        {
            for (int i = 0; i < 8; i++)
            {
                float a = i * 2f * Mathf.PI / 8f;
                // The last segment ends at 2π, which closes the ring on its first point.
                float c = (i + 1) * 2f * Mathf.PI / 8f;

                Solid.Log(b,
                    new Vector3(RingRadius * Mathf.Cos(a), 0f, RingRadius * Mathf.Sin(a)),
                    new Vector3(RingRadius * Mathf.Cos(c), 0f, RingRadius * Mathf.Sin(c)),
                    RingBar, 5);
            }
        }

        /// <summary>The eight corners of a flat blade at the arm's tip, set along
        /// the arm.</summary>
        static Vector3[] Fluke(Vector3 tip, Vector3 along)
        {
            var across = Vector3.right;
            // along must not be parallel to x, or depth has no length. The arms lie in the y–z
            // plane, so they are not.
            var depth = Vector3.Cross(along, across).normalized;
            var heel = tip - along * 0.07f;
            var v = new Vector3[8];

            for (int i = 0; i < 8; i++)
            {
                // Lanes 0 to 3 go round the blade's face. Indices 4 to 7 repeat them on the other
                // face.
                int lane = i % 4;
                float a = lane == 1 || lane == 2 ? 0.09f : -0.09f;
                float c = lane >= 2 ? 0.1f : -0.1f;
                float d = i >= 4 ? 0.015f : -0.015f;

                // The blade spans 0.18 along, centred 0.07 back from the tip, so it passes the tip
                // by 0.02. It is 0.2 across and 0.03 thick.
                v[i] = heel + along * a + across * c + depth * d;
            }

            return v;
        }
    }
}
