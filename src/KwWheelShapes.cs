/*
 * Builds the captain's wheel meshes from boxes, logs and eight-cornered blocks in a MeshBuilder:
 * Stand for the stand, and Wheel for the part KwWheel places separately so the helm can rotate it.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>Meshes of the captain's wheel: the stand and the wheel itself.</summary>
    public static class KwWheelShapes
    {
        /// <summary>
        /// Handle is the radius where the handles end and Rim the rim's outer radius as written in
        /// Wheel; KwWheel sizes the wheel's collider from Handle.
        /// </summary>
        public const float Rim = 0.5f;
        public const float Handle = 0.72f;
        private const float RimWidth = 0.06f;
        private const float FrameHalf = 0.22f;
        private const float CapZ = 1.3000001f;

        public static void Stand(MeshBuilder b)
        {
            Solid.Box(b, new Vector3(-0.32f, -0.28f, 0f), new Vector3(0.3f, 0.28f, RimWidth));
            foreach (float x in new float[] { -0.24f, 0.14f })
                Solid.Box(b, new Vector3(x, -0.22f, RimWidth), new Vector3(x + 0.1f, FrameHalf, CapZ));
            Solid.Box(b, new Vector3(-0.28f, -0.25f, CapZ), new Vector3(0.28f, 0.25f, 1.36f));
            Solid.Box(b, new Vector3(-0.15f, -0.13f, 0.05f), new Vector3(0.15f, 0.13f, 1.21f));
            foreach (float x in new float[] { -0.26f, 0.12f })
                Solid.Log(b, new Vector3(x, 0f, 1.1f), new Vector3(x + 0.14f, 0f, 1.1f), RimWidth, 10);
        }

        public static void Wheel(MeshBuilder b)
        {
            Solid.Log(b, new Vector3(-0.04f, 0f, 0f), new Vector3(0.6f, 0f, 0f), 0.035f, 8);
            Solid.Log(b, new Vector3(-0.07f, 0f, 0f), new Vector3(0.07f, 0f, 0f), 0.1f, 8);
            // Sixteen segments of π/8 (22.5°) each, between radii 0.44 and 0.5 and 0.06 thick
            // along x, close the rim.
            for (int i = 0; i < 16; i++)
            {
                float from = i * Mathf.PI / 8f;
                float to = (i + 1) * Mathf.PI / 8f;
                Solid.Hexa(b, new Vector3[]
                {
                    Round(from, 0.44f, -0.03f), Round(from, 0.5f, -0.03f), Round(to, 0.5f, -0.03f), Round(to, 0.44f, -0.03f),
                    Round(from, 0.44f, 0.03f), Round(from, 0.5f, 0.03f), Round(to, 0.5f, 0.03f), Round(to, 0.44f, 0.03f),
                });
            }
            for (int i = 0; i < 8; i++)
            {
                // Eight spokes 45° apart, the first on +z; each is a thin spoke from the hub to
                // inside the rim, then a thicker handle from 0.51 out to Handle.
                float angle = i * Mathf.PI / 4f + Mathf.PI / 2f;
                Solid.Log(b, Round(angle, 0.08f, 0f), Round(angle, 0.48f, 0f), 0.022f, 6);
                Solid.Log(b, Round(angle, 0.51f, 0f), Round(angle, Handle, 0f), 0.03f, 6);
            }
        }

        private static Vector3 Round(float angle, float r, float x)
        {
            // A point on a circle in the y–z plane at offset x along the axle; angle 0 lies on +y.
            return new Vector3(x, r * Mathf.Cos(angle), r * Mathf.Sin(angle));
        }
    }
}
