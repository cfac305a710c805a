using UnityEngine;

namespace Broadside
{
    // <summary>The solid pieces builds lay down: the quadrant, the pinion,
    // the bevel gear and the flange.</summary>
    public static class KwGearShapes
    {
        private static readonly Vector3 Up = new Vector3(0f, 0f, 1f);

        // <summary>The quadrant: a hub log on the stock with a band either
        // side of the plate's near cheek, a rim laid in four-degree segments
        // over the quadrant's span, three arms from the hub to the rim, and
        // the teeth along the span.</summary>
        public static void Quadrant(MeshBuilder wood, MeshBuilder fitting, KwRudderKit k)
        {
            float offset = KwGearTrain.Offset(k.Tier, k.Fit);
            float r = KwGearTrain.Radius(offset);
            float top = KwGearTrain.PlateTop(k.Lay);
            float shaft = KwGearTrain.Contact(offset);
            float reach = 44f;   // the quadrant's half span, in degrees
            float cheek = top - 0.035f;   // the near cheek's own face
            float lugTop = k.Stock + 0.02f;   // the hub's radius, over the stock
            Solid.Log(wood, new Vector3(0f, 0f, cheek - 0.03f), new Vector3(0f, 0f, KwGearTrain.HubTop(k.Lay)), lugTop, 10);
            foreach (float z in new[] { cheek - 0.02f, top + 0.012f })
                KwRound.Ring(fitting, new Vector3(0f, 0f, z), Up, lugTop + 0.004f, 0.010f, 12, 4);   // one band either side of the disc's near cheek
            // The rim is cut in 4 degree slabs, the last one clipped at the span's end; the 0.01
            // slack stops a rounding error from adding a sliver slab.
            for (float a = shaft - reach; a < shaft + reach - 0.01f; a += 4f)
                Rim(wood, a, Mathf.Min(a + 4f, shaft + reach), r, cheek, top);
            // The outer arms stand 5 degrees in from the span's ends, and every arm ends 0.045
            // short of the rim's middle, at its inner face.
            foreach (float a in new[] { shaft - reach + 5f, shaft, shaft + reach - 5f })
                Arm(wood, a, lugTop, r - 0.045f, cheek + 0.006f, top - 0.006f);
            // A tooth goes every pitch over the 44 degree half span, keeping half a pitch clear at
            // each end; with a pitch of 10 that is floor(3.9)=3 a side, six teeth in all.
            int each = Mathf.FloorToInt(reach / KwGearTrain.Pitch - 0.5f);
            for (int i = -each; i < each; i++)
                Ridge(wood, QuadrantTooth(i, offset, top), 0.09f, Width(0.4f * KwGearTrain.Pitch * Mathf.Deg2Rad), 0.018f);
        }

        // The pose of one quadrant tooth, half a pitch off the centre of its
        // place: where it stands, the way along it, and its outward face.
        public static (Vector3 at, Vector3 way, Vector3 face) QuadrantTooth(int t, float offset, float top)
        {
            // Teeth sit at half pitch steps, so the teeth from -each to each-1 lie evenly either
            // side of the centre.
            float a = (t + 0.5f) * KwGearTrain.Pitch;
            return (KwGearTrain.Turn(new Vector3(-0.4f, offset, top), Up, a),
                KwGearTrain.Turn(Vector3.right, Up, a), Up);
        }

        // The pinion: a log on its axis with a band at one end, and eight
        // teeth around it.
        public static void Pinion(MeshBuilder wood, MeshBuilder fitting, Vector3 at, Vector3 way)
        {
            const float radius = 0.041f;
            Solid.Log(wood, at - way * 0.035f, at + way * 0.035f, radius, 12);
            KwRound.Ring(fitting, at + way * 0.041f, way, 0.040000003f, 0.009f, 10, 4);
            for (int i = 0; i < 8; i++)
            {
                var (u, outward) = PinionTooth(i, at, way);
                Ridge(wood, (u, way, outward), 0.07f, Width(0.03926991f), 0.018f);
            }
        }

        // The pinion's eight teeth, 45 degrees apart.
        public static (Vector3 at, Vector3 outward) PinionTooth(int i, Vector3 at, Vector3 way)
        {
            Vector3 outward = KwGearTrain.Turn(-Up, way, i * 360f / 8f);
            return (at + outward * 0.041f, outward);
        }

        // <summary>The bevel gear: a tapered cone at half the angle between
        // its axis and the axis it meets, a log and a band as its cap, and
        // twelve teeth on the cone.</summary>
        public static void Bevel(MeshBuilder wood, MeshBuilder fitting, Vector3 apex, Vector3 axis, Vector3 toward, bool lead)
        {
            float half = Mathf.Acos(Mathf.Clamp(Vector3.Dot(axis, toward), -1f, 1f)) / 2f;
            // The cone is sized so its surface is 0.075 from the axis at the apex distance; at a
            // right angle between the axes, half is 45 degrees and approach is 0.075.
            float approach = 0.075f / Mathf.Tan(half);
            float a = approach - 0.02f * Mathf.Cos(half), b = approach + 0.02f * Mathf.Cos(half);   // 4 cm of face
            // The cone's radii sit 0.012 inside the pitch cone so that the teeth stand on it.
            KwRound.Taper(wood, apex + axis * a, apex + axis * b, a * Mathf.Tan(half) - 0.012f, b * Mathf.Tan(half) - 0.012f, 14);

            Solid.Log(wood, apex + axis * b, apex + axis * (b + 0.035f), 0.045f, 10);
            KwRound.Ring(fitting, apex + axis * (b + 0.03f), axis, 0.047f, 0.008f, 10, 4);   // the cap
            for (int i = 0; i < 12; i++)
            {
                var (u, away) = BevelTooth(apex, axis, toward, lead, i);
                Vector3 face = (axis * Mathf.Cos(half) + away * Mathf.Sin(half)).normalized;
                Vector3 outward = away * Mathf.Cos(half) - axis * Mathf.Sin(half);
                Ridge(wood, (u - outward * 0.009f, face, outward), BevelFace, Width(0.039269913f), 0.018f);
            }
        }

        // The bevel's twelve teeth, 30 degrees apart; a gear that doesn't
        // lead sets its teeth half a pitch on, between the leading gear's.
        public static (Vector3 at, Vector3 away) BevelTooth(Vector3 apex, Vector3 axis, Vector3 toward, bool lead, int i)
        {
            float half = Mathf.Acos(Mathf.Clamp(Vector3.Dot(axis, toward), -1f, 1f)) / 2f;
            // Teeth count round from the direction of the other axis, pulled square to this one;
            // this fails when the two axes run parallel.
            Vector3 at = KwGearTrain.Turn((toward - axis * Vector3.Dot(axis, toward)).normalized,
                axis, (i + (lead ? 0f : 0.5f)) * 360f / 12f);
            return (apex + axis * (0.075f / Mathf.Tan(half)) + at * 0.075f, at);
        }

        // The flange: a disc on the axis at the joint, and four bolts
        // through it at 90 degrees from each other.
        public static void Flange(MeshBuilder wood, MeshBuilder fitting, Vector3 joint, Vector3 axis)
        {
            Solid.Log(wood, joint + axis * 0.004f, joint + axis * 0.03f, Face, 12);
            for (int i = 0; i < 4; i++)
            {
                // The bolts start 45 degrees off the square direction, 0.05 out from the axis, and
                // reach the bevel's face length through the disc.
                Vector3 at = joint + KwGearTrain.Turn(KwGearTrain.Square(axis), axis, 45f + i * 90f) * 0.05f;
                Solid.Log(fitting, at - axis * 0.002f, at + axis * BevelFace, 0.009f, 6);
            }
        }

        private static float Width(float pitch) => pitch * Fill;
        private const float Face = 0.07f, BevelFace = 0.04f, Fill = 0.46f;

        private static void Ridge(MeshBuilder b, (Vector3 at, Vector3 face, Vector3 outward) tooth, float length, float width, float height)
        {
            Vector3 along = tooth.face * (length / 2f), up = tooth.outward * height;
            Vector3 side = Vector3.Cross(tooth.outward, tooth.face).normalized;
            // Each tooth narrows from half its width at the root to a third at the tip.
            Vector3 wide = side * (width / 2f), narrow = side * (width / 3f);   // the root and the narrower tip
            Vector3 at = tooth.at;
            Solid.Hexa(b, new[]
            {
                at - along - wide, at + along - wide, at + along + wide, at - along + wide,
                at - along - narrow + up, at + along - narrow + up, at + along + narrow + up, at - along + narrow + up,
            });
        }

        private static void Rim(MeshBuilder b, float a0, float a1, float r, float low, float top)
        {
            Vector3 i0 = Ray(a0, r - 0.045f), o0 = Ray(a0, r + 0.045f), i1 = Ray(a1, r - 0.045f), o1 = Ray(a1, r + 0.045f);
            Vector3 rise = new Vector3(0f, 0f, top - low), under = new Vector3(0f, 0f, low);
            Solid.Hexa(b, new[] { i0 + under, o0 + under, o1 + under, i1 + under, i0 + under + rise, o0 + under + rise, o1 + under + rise, i1 + under + rise });
        }

        private static void Arm(MeshBuilder b, float a, float from, float to, float low, float top)
        {
            Vector3 stand = Ray(a, 1f), lie = Vector3.Cross(Up, stand) * 0.026f;
            Vector3 under = new Vector3(0f, 0f, low), rise = new Vector3(0f, 0f, top - low);
            Vector3 f = stand * from, s = stand * to;
            Solid.Hexa(b, new[] { f - lie + under, s - lie + under, s + lie + under, f + lie + under, f - lie + under + rise, s - lie + under + rise, s + lie + under + rise, f + lie + under + rise });
        }

        private static Vector3 Ray(float degrees, float r) =>
            new Vector3(Mathf.Cos(degrees * Mathf.Deg2Rad), Mathf.Sin(degrees * Mathf.Deg2Rad), 0f) * r;
    }
}
