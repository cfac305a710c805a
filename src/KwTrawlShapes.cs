using UnityEngine;

namespace Broadside
{
    /// The winch's meshes: the frame, the irons, the drum with its roll and crank, the arm and its sheave.
    public static class KwTrawlShapes
    {
        /// <summary>
        /// The sheave's radius. Turn divides the rope's change by it, and Lead ends the lead this
        /// far above the wheel's centre.
        /// </summary>
        public const float Sheave = 0.12f;

        /// The side rails, the cheeks, the braces, the post and the heel block.
        public static void Frame(MeshBuilder b)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                // The side rail runs from 0.4 to 0.52 out on each side. Block sorts the bounds, so
                // the negative side works too.
                Block(b, -0.55f, 0.47f, side * 0.4f, side * 0.52f, 0f, 0.08f);
                Cheek(b, side);
                Solid.Log(b, new Vector3(0.44f, side * 0.46f, 0.1f), new Vector3(0.4f, side * 0.06f, 0.95f), 0.035f, 6);
            }

            // A cross block at each end joins the two rails.
            Block(b, 0.33f, 0.47f, -0.52f, 0.52f, 0.08f, 0.14f);
            Block(b, -0.55f, -0.43f, -0.52f, 0.52f, 0.08f, 0.14f);

            // The post runs from the top of the rails up to the pivot, with a thinner pin 0.14
            // above it.
            Solid.Log(b, new Vector3(PivotAt.x, 0f, 0.08f), new Vector3(PivotAt.x, 0f, PivotAt.z), 0.075f, 8);
            Solid.Log(b, new Vector3(PivotAt.x, 0f, PivotAt.z), new Vector3(PivotAt.x, 0f, PivotAt.z + 0.14f), 0.045f, 8);
            Block(b, HeelAt.x - 0.05f, HeelAt.x + 0.03f, -0.05f, 0.05f, HeelAt.z - 0.10f, HeelAt.z + 0.08f);
        }

        /// A tapered cheek on one side, holding the drum's axle.
        private static void Cheek(MeshBuilder b, float s)
        {
            // Min and Max keep near below far on both sides. For s = -1, near is -0.5 and far is
            // -0.4.
            float near = Mathf.Min(s * 0.4f, s * 0.5f);
            float far = Mathf.Max(s * 0.4f, s * 0.5f);
            float x = AxleAt.x;
            // The cheek tapers from 0.44 wide at its foot to 0.18 wide, 0.18 above the axle.
            float z = AxleAt.z + 0.18f;
            Solid.Hexa(b, new[]
            {
                new Vector3(x - 0.22f, near, 0.08f), new Vector3(x + 0.22f, near, 0.08f),
                new Vector3(x + 0.22f, far, 0.08f), new Vector3(x - 0.22f, far, 0.08f),
                new Vector3(x - 0.09f, near, z), new Vector3(x + 0.09f, near, z),
                new Vector3(x + 0.09f, far, z), new Vector3(x - 0.09f, far, z),
            });
        }

        /// The axle irons on each cheek and the collar on the post.
        public static void Irons(MeshBuilder b)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                Block(b, AxleAt.x - 0.11f, AxleAt.x + 0.11f, side * 0.395f, side * 0.505f, AxleAt.z - 0.06f, AxleAt.z + 0.05f);
            }
            Solid.Log(b, new Vector3(PivotAt.x, 0f, PivotAt.z - 0.26f), new Vector3(PivotAt.x, 0f, PivotAt.z - 0.18f), 0.085f, 8);
        }

        /// The drum: its barrel, a flange at each end and the axle through it.
        public static void Barrel(MeshBuilder b)
        {
            Solid.Log(b, new Vector3(0f, -0.33f, 0f), new Vector3(0f, 0.33f, 0f), 0.095f, 10);
            foreach (float side in new[] { -1f, 1f })
            {
                Solid.Log(b, new Vector3(0f, side * 0.335f, 0f), new Vector3(0f, side * 0.37f, 0f), 0.245f, 14);
            }
            Solid.Log(b, new Vector3(0f, -0.56f, 0f), new Vector3(0f, 0.62f, 0f), 0.035f, 8);
        }

        public static void Crank(MeshBuilder b)
        {
            Block(b, -0.025f, 0.025f, 0.58f, 0.61f, -0.02f, 0.27f);
            Solid.Log(b, new Vector3(0f, 0.61f, 0.25f), new Vector3(0f, 0.79f, 0.25f), 0.022f, 6);
        }

        /// The rope wound on the drum, drawn at a radius of one so its scale sets its thickness.
        public static void Roll(MeshBuilder b)
        {
            Solid.Log(b, new Vector3(0f, -0.32f, 0f), new Vector3(0f, 0.32f, 0f), 1f, 16);
        }

        /// The davit arm: its sleeve, the boom out to the sheave, the heel and its brace, and the sheave's cheeks.
        public static void Arm(MeshBuilder b)
        {
            Solid.Log(b, new Vector3(0f, 0f, -0.08f), new Vector3(0f, 0f, 0.1f), 0.1f, 10);
            // The boom reaches 0.14 past the sheave's centre.
            Solid.Log(b, new Vector3(0.05f, 0f, 0.04f), new Vector3(SheaveAt.x + 0.14f, 0f, 0.04f), 0.06f, 8);
            Solid.Log(b, new Vector3(0f, 0f, -0.68f), new Vector3(0f, 0f, -0.56f), 0.1f, 10);
            Solid.Log(b, new Vector3(0.06f, 0f, -0.62f), new Vector3(0.8f, 0f, 0f), 0.04f, 6);

            foreach (float side in new[] { -1f, 1f })
            {
                // The cheeks stand 0.045 to 0.065 out, clearing the wheel's half-width of 0.035.
                // The wheel's axle, at 0.075, passes through them.
                Block(b, SheaveAt.x - 0.15f, SheaveAt.x + 0.15f, side * 0.045f, side * 0.065f, SheaveAt.z - 0.16f, 0.02f);
            }
        }

        public static void Wheel(MeshBuilder b)
        {
            // The wheel's radius is Sheave, so its drawn turn matches the rope run over it.
            Solid.Log(b, new Vector3(0f, -0.035f, 0f), new Vector3(0f, 0.035f, 0f), Sheave, 12);
            Solid.Log(b, new Vector3(0f, -0.075f, 0f), new Vector3(0f, 0.075f, 0f), 0.02f, 6);
        }

        private static void Block(MeshBuilder b, float x0, float x1, float y0, float y1, float z0, float z1)
        {
            // Corners are sorted, so callers may pass either end first.
            Solid.Box(b, new Vector3(Mathf.Min(x0, x1), Mathf.Min(y0, y1), Mathf.Min(z0, z1)), new Vector3(Mathf.Max(x0, x1), Mathf.Max(y0, y1), Mathf.Max(z0, z1)));
        }

        public static readonly Vector3 AxleAt = new Vector3(-0.15f, 0f, 0.54999995f);
        public static readonly Vector3 PivotAt = new Vector3(0.4f, 0f, 2.4f);
        public static readonly Vector3 SheaveAt = new Vector3(1.5f, 0f, -0.14f);
        public static readonly Vector3 HeelAt = new Vector3(0.29f, 0f, 2.18f);

        /// The body's bounds.
        public static readonly Vector3 BodyMin = new Vector3(-0.56f, -0.53f, 0f);
        /// <summary>
        /// The body's x reaches 0.48, the far side of the post.
        /// </summary>
        public static readonly Vector3 BodyMax = new Vector3(0.48f, 0.53f, 0.84f);

        /// The post's bounds.
        public static readonly Vector3 PostMin = new Vector3(0.32f, -0.08f, 0.08f);
        /// <summary>
        /// In x and y, ±0.08 about the pivot encloses the post's 0.075 radius. In z it runs from
        /// the rails up to the pin's top at 2.56.
        /// </summary>
        public static readonly Vector3 PostMax = new Vector3(0.48f, 0.08f, 2.56f);
    }
}
