/*
 * Builds the Mountains rudder tier. The fixed side gets slim silver gudgeons with rings and a
 * stud. The blade gets three bark boards, a silver edge binding with studs, and a round
 * silver-capped head. Straps and Blade are the Fixed and Blade delegates. Blade draws the stock
 * and boards, then Binding, then Head. Head draws a tapered tiller with silver rings and an end
 * piece only when KwRudderLinkShapes.Yoked returns false.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>Ancient-bark rudder bound in silver.</summary>
    public static class KwRudderTierMountains
    {
        public static KwRudderTier Tier { get; } = new KwRudderTier(
            "mountains",
            "Rudder, Mountains",
            "ancient bark and silver",
            new Vector2[]
            {
                new Vector2(0.05f, 0.60f),
                new Vector2(0.30f, 0.88f),
                new Vector2(1.90f, 0.90f),
                new Vector2(2.45f, 0.52f),
                new Vector2(2.70f, 0.12f),
            })
        {
            Made = "A tall bark-wood blade bound in silver along its edge, on slim silver gudgeons.",
            Recipe = new[] { ("ElderBark", 12), ("Silver", 6) },
            Steering = 1.15f,
            StockRadius = 0.065f,
            BladeHalf = 0.04f,
            Wood = KwLook.Bark,
            Fitting = KwLook.Silver,
            Fixed = Straps,
            Blade = Blade,
        };

        private const int Boards = 3;

        private static readonly float[] Gudgeons = { 0.10f, 0.37f, 0.64f };

        private static void Straps(KwRudderKit k)
        {
            var silver = k.Fixed(KwLook.Silver);

            float rod = 0.05f * k.T;
            float off = 0.012f;
            foreach (float g in Gudgeons)
            {
                float center = g * k.Top;
                KwRudderShapes.Gudgeon(silver, k, center, rod, off, 12);

                // Rings go at both ends of the rod span, at center and at center + rod. A single
                // stud sits halfway between them at half the post depth.
                foreach (float d in new[] { center, center + rod })
                {
                    KwRound.Ring(silver, k.Pivot + new Vector3(0f, 0f, d), KwRudderShapes.Up,
                                 k.Stock + off, 0.008f * k.T, 12, 5);
                }
                KwRudderShapes.Studs(silver, 0.5f * k.Fit.PostDepth, center + rod / 2f,
                                     k.Fit.PostHalf + off, 0.020f * k.T);
            }
        }

        private static void Blade(KwRudderKit k)
        {
            var bark = k.Blade(KwLook.Bark);
            var silver = k.Blade(KwLook.Silver);

            KwRudderShapes.Stock(bark, k, 0.20f * k.S, 10);

            float step = (k.Tip - k.Foot) / Boards;
            for (int i = 0; i < Boards; i++)
            {
                KwRudderShapes.Board(bark, k, k.Foot + i * step, k.Foot + (i + 1) * step,
                                     k.Fore, k.Half);
            }

            Binding(silver, k);
            Head(bark, silver, k);
        }

        private static void Binding(MeshBuilder silver, KwRudderKit k)
        {
            float r = k.Half + 0.006f;
            float off = 0.040f * k.B;

            KwRudderShapes.EdgeStrip(silver, k, k.Foot, k.Tip, -0.008f, off, r);
            KwRudderShapes.FootBinding(silver, k, 0.015f * k.BT, 0.030f * k.BT, r);

            // Studs start 0.2·B above Foot and repeat every 0.35·B while below Tip - 0.15·B. With
            // k.B = 1 and Tip - Foot = 2.0, they land at 0.2, 0.55, 0.9, 1.25 and 1.6 above Foot.
            // A short enough blade gets none.
            for (float z = k.Foot + 0.2f * k.B; z < k.Tip - 0.15f * k.B; z += 0.35f * k.B)
            {
                // Each stud's position is -AftAt(z) shifted by off / 2.
                float y = -(k.AftAt(z) - off / 2f);
                KwRudderShapes.Studs(silver, y, z, r, 0.012f * k.BT);
            }
        }

        private static void Head(MeshBuilder bark, MeshBuilder silver, KwRudderKit k)
        {
            float T = k.T;
            float zTop = k.HeadBase;
            float top = 0.085f * T;
            float link = 0.14f * T;

            Solid.Log(bark, new Vector3(0f, 0f, zTop), new Vector3(0f, 0f, zTop + link), top, 10);
            Solid.Log(silver, new Vector3(0f, 0f, zTop + link),
                      new Vector3(0f, 0f, zTop + link + 0.025f * T), top + 0.005f, 10);
            // This silver ring sits 0.01·T above HeadBase, at the head log's radius.
            KwRound.Ring(silver, new Vector3(0f, 0f, zTop + 0.01f * T),
                         KwRudderShapes.Up, top, 0.010f * T, 12, 5);

            if (KwRudderLinkShapes.Yoked(bark, silver, k, 0.034f * T, 10))
            {
                return;
            }

            Vector3 hub = new Vector3(top - 0.01f, 0f, zTop + 0.07f * T);
            Vector3 reach = k.TillerTo(new Vector3(1.10f * k.S, 0f, zTop + 0.12f * T));
            KwRound.Taper(bark, hub, reach, 0.038f * T, 0.027f * T, 10);

            Vector3 d = (reach - hub).normalized;
            float clear = (reach - hub).magnitude;

            // Each ring's radius is the Lerp of the two values passed to Taper, taken at the
            // ring's own fraction f along the tiller. At f = 0.40 and k.T = 1 that is 0.0336.
            foreach (float f in new[] { 0.40f, 0.8f })
            {
                KwRound.Ring(silver, hub + d * f * clear, d, Mathf.Lerp(0.038f, 0.027f, f) * T,
                             0.007f * T, 10, 4);
            }
            // The end piece runs along the tiller direction, from 0.01 short of reach to 0.04·T
            // past it.
            Solid.Log(silver, reach - d * 0.01f, reach + d * 0.04f * T, 0.034f * T, 10);
            KwRudderLinkShapes.Grip(bark, silver, k, reach);
        }
    }
}
