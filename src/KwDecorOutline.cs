using UnityEngine;

namespace Broadside
{
    /// <summary>A footprint outline drawn on the ground while something is being placed: one line, reused, and hidden again afterwards.</summary>
    public static class KwDecorOutline
    {
        private const int FewestPerSide = 16;
        private const int MostPerSide = 32;
        private const float Width = 0.07f;
        private const float Widen = 0.004f;
        /// <summary>Above the surface, so it reads rather than sinking into it.</summary>
        private const float Over = 0.12f;

        private const float Above = 10f;
        private const float Down = 30f;

        public static readonly Color Aiming = new Color(1f, 1f, 1f, 0.7f);
        public static readonly Color Working = new Color(1f, 0.8f, 0.3f, 0.85f);
        // green where it will stand, red where it will not
        public static readonly Color Showing = new Color(0.45f, 1f, 0.5f, 0.85f);
        public static readonly Color Refused = new Color(1f, 0.35f, 0.3f, 0.8f);

        private static LineRenderer line;

        /// <summary>
        /// These are the last values drawn, compared so an unchanged frame skips the rebuild.
        /// </summary>
        private static (Vector3 centre, float yaw, float half, Color colour) drawn;

        public static void Show(Vector3 centre, float yaw, float half, Color colour)
        {
            LineRenderer line = Line();
            line.enabled = true;

            // The number of points per side is ceil(half) clamped to 16–32. For example, half 10
            // gives 16 and half 40 gives 32, so the loop has four times that.
            int perSide = Mathf.Clamp(Mathf.CeilToInt(half), KwDecorOutline.FewestPerSide, KwDecorOutline.MostPerSide);
            // rebuilt only when something changed
            if (line.positionCount == perSide * 4 && drawn == (centre, yaw, half, colour))
            {
                return;
            }

            drawn = (centre, yaw, half, colour);
            line.startColor = line.endColor = colour;
            // The line widens with size. For example, half 20 gives 0.07 + 0.08 = 0.15.
            line.widthMultiplier = KwDecorOutline.Width + half * KwDecorOutline.Widen;
            line.positionCount = perSide * 4;
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            for (int i = 0; i < perSide * 4; i++)
            {
                line.SetPosition(i, KwDecorOutline.Surface(centre + turn * KwDecorOutline.Corner(i, half, perSide), centre.y));
            }
        }

        public static void Hide()
        {
            if (KwDecorOutline.line != null)
            {
                KwDecorOutline.line.enabled = false;
            }
        }

        /// <summary>Each side, split into enough steps that the turned edges follow the ground.</summary>
        private static Vector3 Corner(int i, float half, int perSide)
        {
            int side = i / perSide;
            // along runs from −1 up to just under 1. Each side's last point is left to the next
            // side's first, and the looped line closes the last side.
            float along = ((i % perSide) / (float)perSide * 2f) - 1f;
            switch (side)
            {
                case 0: return new Vector3(along * half, 0f, -half);
                case 1: return new Vector3(half, 0f, along * half);
                case 2: return new Vector3(-along * half, 0f, half);
                default: return new Vector3(-half, 0f, -along * half);
            }
        }

        /// <summary>Where the ground actually is at this point, so the outline follows the land along its length.</summary>
        private static Vector3 Surface(Vector3 at, float near)
        {
            float floor = near;
            // The ray starts 10 above the centre's height and reaches 30 down, so it finds ground
            // from 10 above to 20 below. On a miss the point stays at the centre's height.
            if (Physics.Raycast(new Vector3(at.x, near + KwDecorOutline.Above, at.z), Vector3.down, out RaycastHit hit, KwDecorOutline.Down, KwDecorSurface.RayMask, QueryTriggerInteraction.Ignore))
            {
                // the water surface counts as ground, or the loop sinks below it
                floor = Mathf.Max(hit.point.y, Floating.GetLiquidLevel(hit.point, 0f, LiquidType.All));
            }

            return new Vector3(at.x, floor + KwDecorOutline.Over, at.z);
        }

        private static LineRenderer Line()
        {
            if (KwDecorOutline.line != null)
            {
                return KwDecorOutline.line;
            }

            GameObject go = new GameObject("BS_decor_outline");
            // The line survives scene loads, so one object serves every outline. The null test in
            // Line also catches an object Unity has destroyed.
            Object.DontDestroyOnLoad(go);
            KwDecorOutline.line = go.AddComponent<LineRenderer>();
            KwDecorOutline.line.loop = true;
            KwDecorOutline.line.useWorldSpace = true;
            KwDecorOutline.line.widthMultiplier = KwDecorOutline.Width;
            KwDecorOutline.line.numCapVertices = 2;
            KwDecorOutline.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            KwDecorOutline.line.receiveShadows = false;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            // Queue 3100 comes after Unity's default transparent queue, so the outline draws over
            // transparent surfaces.
            KwDecorOutline.line.sharedMaterial = new Material(shader) { renderQueue = 3100 };
            return KwDecorOutline.line;
        }
    }
}
