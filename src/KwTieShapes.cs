using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The running rigging's deadeyes, straps, cleats and eyebolts as meshes — see
    /// <see cref="KwRigTie"/> for what each one is made of — each drawn into its own builder by the
    /// material its faces are drawn in.
    /// </summary>
    public static class KwTieShapes
    {
        /// <summary>
        /// Half a block's thickness: each deadeye runs 48 mm along its axis.
        /// </summary>
        private const float Half = 0.024f;

        /// <summary>
        /// Z is taken as up for deck-standing fittings.
        /// </summary>
        private static readonly Vector3 Up = new Vector3(0f, 0f, 1f);
        /// <summary>
        /// Reused as the hole circle's radius in a block and as the eyebolt shank's height.
        /// </summary>
        private const float Holes = 0.03f;
        private const float Width = 0.045f;
        private const float Thick = 0.012f;

        /// <summary>
        /// Draws one fitting into the four builders all of a ship's or a set's fittings share — wood,
        /// metal, blackmetal, rope, the order every fitting's faces already point — so a whole set
        /// batches into four draws, one per material a fitting is made from.
        /// </summary>
        public static void Draw(KwRigTie tie, MeshBuilder wood, MeshBuilder metal, MeshBuilder dark, MeshBuilder rope)
        {
            if (tie.Kind == KwTieKind.Deadeye)
            {
                Deadeyes(tie, wood, metal, dark, rope);
                Strap(metal, tie);
            }
            else if (tie.Kind == KwTieKind.Cleat)
                Cleat(wood, rope, tie);
            else
                Eyebolt(metal, tie);
        }

        /// <summary>Two blocks along the shroud — one at the seat, one at the upper point — with a
        /// lanyard run between their three holes, and an iron band round the lower block.</summary>
        private static void Deadeyes(KwRigTie tie, MeshBuilder wood, MeshBuilder metal, MeshBuilder dark, MeshBuilder rope)
        {
            Vector3 along = (tie.Upper - tie.Seat).normalized;
            // Out with its part along the shroud removed, so the block's face stays square to the
            // shroud even when Out leans along it.
            Vector3 across = (tie.Out - along * Vector3.Dot(tie.Out, along)).normalized;
            Vector3 side = Vector3.Cross(across, along).normalized;
            Vector3[] lower = Block(wood, dark, tie.Seat, across, along, side);
            Vector3[] above = Block(wood, dark, tie.Upper, across, along, side);
            for (int i = 0; i < 3; i++)
                KwRound.Taper(rope, lower[i], above[i], 0.008f, 0.008f, 5);
            // The band rings the lower block only, 73 mm in radius, just over the block's 65.
            KwRound.Ring(metal, tie.Seat, across, 0.073f, 0.008f, 14, 4);
        }

        /// <summary>One block and its three holes, each hole's position returned.</summary>
        private static Vector3[] Block(MeshBuilder wood, MeshBuilder dark, Vector3 middle, Vector3 axis,
            Vector3 lead, Vector3 across)
        {
            KwRound.Taper(wood, middle - axis * Half, middle + axis * Half, 0.065f, 0.065f, 12);
            var holes = new Vector3[3];
            for (int i = 0; i < 3; i++)
            {
                // Holes at 90, 210 and 330 degrees, 30 mm off centre; the first points along the
                // shroud.
                float angle = (90f + 120f * i) * Mathf.Deg2Rad;
                holes[i] = middle + (lead * Mathf.Sin(angle) + across * Mathf.Cos(angle)) * Holes;
                KwRound.Taper(dark, holes[i] - axis * 0.027f, holes[i] + axis * 0.027f, 0.011f, 0.011f, 6);
            }
            return holes;
        }

        /// <summary>One iron bar per run of the strap, point to point, with two rivets driven
        /// through its last run.</summary>
        private static void Strap(MeshBuilder metal, KwRigTie tie)
        {
            List<Vector3> pins = tie.Strap;
            for (int i = 0; i + 1 < pins.Count; i++)
                Bar(metal, pins[i], pins[i + 1], tie.Way);
            // Needs at least two strap points; the rivets sit 10% and 40% of the way back from the
            // last point.
            Vector3 last = pins[pins.Count - 1], inner = pins[pins.Count - 2];
            foreach (float along in new[] { 0.1f, 0.4f })
            {
                Vector3 c = Vector3.Lerp(last, inner, along) + tie.Out * 0.006f;
                KwRound.Taper(metal, c, c + tie.Out * 0.01f, 0.012f, 0.01f, 6);
            }
        }

        /// <summary>One strap piece, end to end: 45 by 12 mm, its width along the fitting's
        /// way.</summary>
        private static void Bar(MeshBuilder builder, Vector3 a, Vector3 b, Vector3 way)
        {
            // 0.0225 either side gives the 45 mm width; 0.006 either side gives the 12 mm
            // thickness.
            Vector3 across = way.normalized * 0.0225f;
            Vector3 width = Vector3.Cross(b - a, way).normalized * 0.006f;
            Solid.Hexa(builder, new[]
            {
                a - across - width, a + across - width, a + across + width, a - across + width,
                b - across - width, b + across - width, b + across + width, b - across + width
            });
        }

        /// <summary>A cleat — two posts standing off their rail or deck, a horn running both ways
        /// along the head, and a turn of rope round the head.</summary>
        private static void Cleat(MeshBuilder wood, MeshBuilder rope, KwRigTie tie)
        {
            // Rail cleats stand inward, against Out; deck cleats stand straight up.
            Vector3 stand = tie.OnRail ? -tie.Out : Up;
            Vector3 way = tie.Way;
            Vector3 foot = tie.Seat;
            foreach (float side in new[] { -0.05f, 0.05f })
                KwRound.Taper(wood, foot + way * side, foot + way * side + stand * 0.04f, 0.016f, 0.013f, 6);
            // The head sits 45 mm off the foot, 5 mm above where the 40 mm posts end.
            Vector3 head = foot + stand * Width;
            KwRound.Taper(wood, head, head + way * 0.11f, 0.017f, 0.009f, 6);
            KwRound.Taper(wood, head, head - way * 0.11f, 0.017f, 0.009f, 6);
            KwRound.Ring(rope, head + stand * 0.004f, stand, Width, 0.008f, 12, 4);
        }

        /// <summary>One eyebolt — a short plate on the deck, a shank standing up through it, a
        /// collar ring along the fitting's way and an eye facing out for the tackle.</summary>
        private static void Eyebolt(MeshBuilder metal, KwRigTie tie)
        {
            Vector3 foot = tie.Seat;
            KwRound.Taper(metal, foot, foot + Up * 0.008f, 0.035f, 0.033f, 10);
            KwRound.Taper(metal, foot, foot + Up * Holes, 0.01f, 0.01f, 6);
            KwRound.Ring(metal, foot + Up * 0.04f, tie.Way, 0.015f, 0.006f, 10, 5);
            KwRound.Ring(metal, foot + Up * 0.05f, tie.Out, 0.025f, 0.0065f, 12, 5);
        }

        /// <summary>A round rope run through each of the points in turn, <paramref name="width"/>
        /// across.</summary>
        public static void Tube(MeshBuilder rope, List<Vector3> points, float width)
        {
            for (int i = 0; i + 1 < points.Count; i++)
                KwRound.Taper(rope, points[i], points[i + 1], width / 2f, width / 2f, 5);
        }
    }
}
