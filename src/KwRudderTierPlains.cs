/*
 * Builds the Plains rudder tier. The fixed side gets black-metal gudgeons, studs and a backing
 * plate. The blade gets four boards inside a metal frame and a linen-wrapped tiller. Straps and
 * Blade are the Fixed and Blade delegates. Blade draws the stock and boards, then Frame, then
 * Head, passing Head a linen builder taken from the kit. Head adds the tiller, its linen Grip and
 * a metal sleeve only when KwRudderLinkShapes.Yoked returns false.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>Fine wood with a black-metal frame.</summary>
    public static class KwRudderTierPlains
    {
        public static KwRudderTier Tier { get; } = new KwRudderTier(
            "plains",
            "Rudder, Plains",
            "black metal and linen",
            new Vector2[]
            {
                new Vector2(0.05f, 0.90f),
                new Vector2(0.20f, 1.02f),
                new Vector2(1.40f, 1.05f),
                new Vector2(2.10f, 0.70f),
                new Vector2(2.50f, 0.12f),
            })
        {
            Made = "A broad blade framed and banded in black metal, its tiller's grip wrapped in linen.",
            Recipe = new[] { ("FineWood", 10), ("BlackMetal", 6), ("LinenThread", 10) },
            Steering = 1.2f,
            StockRadius = 0.07f,
            BladeHalf = 0.045f,
            Wood = KwLook.CarvedWood,
            Fitting = KwLook.BlackMetal,
            Rod = KwLook.BlackMetal,
            Fixed = Straps,
            Blade = Blade,
        };

        private const int Boards = 4;
        /// <summary>
        /// This is the number of rings in the linen grip. The rings split the wrapped span into
        /// Turns equal slices.
        /// </summary>
        private const int Turns = 7;

        private static readonly float[] Gudgeons = { 0.10f, 0.37f, 0.64f };
        /// <summary>
        /// These are the fractions of Foot to Tip where Frame places a crosswise band.
        /// </summary>
        private static readonly float[] Bands = { 1f / 3f, 2f / 3f };

        private static void Straps(KwRudderKit k)
        {
            var metal = k.Fixed(KwLook.BlackMetal);

            float rod = 0.08f * k.T;
            float off = 0.016f;
            float halfWidth = 0.05f * k.T;
            foreach (float g in Gudgeons)
            {
                float center = g * k.Top;
                KwRudderShapes.Gudgeon(metal, k, center, rod, off, 10);
                foreach (float f in new[] { 0.25f, 0.75f })
                {
                    // Each gudgeon gets two studs, at a quarter and at three quarters of the post
                    // depth, halfway up the rod span.
                    KwRudderShapes.Studs(metal, f * k.Fit.PostDepth, center + rod / 2f,
                                         k.Fit.PostHalf + off, 0.013f * k.T);
                }
            }
            // A thin plate, 0.008 deep, runs from the lowest gudgeon to the top of the highest. It
            // has a half-width of halfWidth, which is 0.05·T.
            Solid.Box(metal, new Vector3(-0.008f, -halfWidth, Gudgeons[0] * k.Top),
                      new Vector3(0f, halfWidth, Gudgeons[Gudgeons.Length - 1] * k.Top + rod));
        }

        private static void Blade(KwRudderKit k)
        {
            var wood = k.Blade(KwLook.CarvedWood);
            var metal = k.Blade(KwLook.BlackMetal);

            KwRudderShapes.Stock(wood, k, 0.20f * k.S, 10);

            float step = (k.Tip - k.Foot) / Boards;
            for (int i = 0; i < Boards; i++)
            {
                KwRudderShapes.Board(wood, k, k.Foot + i * step, k.Foot + (i + 1) * step,
                                     k.Fore, k.Half);
            }

            Frame(metal, k);
            Head(wood, metal, k.Blade(KwLook.Linen), k);
        }

        private static void Frame(MeshBuilder metal, KwRudderKit k)
        {
            float r = k.Half + 0.008f;
            float margin = 0.06f * k.B;
            float rib = 0.06f * k.BT;
            // depth is margin short of Fore. The fore box fills the space from depth to Fore, and
            // the fore studs sit 0.02·B beyond depth.
            float depth = k.Fore - margin;

            // black metal runs the whole fore edge
            KwRudderShapes.EdgeStrip(metal, k, k.Foot, k.Tip, -0.01f, margin, r);
            KwRudderShapes.FootBinding(metal, k, 0.02f * k.BT, 0.04f * k.BT, r);

            // a ladder frame braced by two crosswise bands
            Solid.Box(metal, new Vector3(depth, -r, k.Foot), new Vector3(k.Fore, r, k.Tip));
            foreach (float f in Bands)
            {
                float z = Mathf.Lerp(k.Foot, k.Tip, f);
                // AftAt is read at the band's mid height, and the stud is placed margin / 2 from
                // -AftAt. At k.B = 1 that offset is 0.03.
                float aft = -k.AftAt(z + rib / 2f) + margin / 2f;

                // Bands use r as their half value, which is 0.008 more than the k.Half used by the
                // wooden boards.
                KwRudderShapes.Board(metal, k, z, z + rib, k.Fore, r);
                KwRudderShapes.Studs(metal, depth + 0.02f * k.B, z + rib / 2f, r, 0.014f * k.BT);
                KwRudderShapes.Studs(metal, aft, z + rib / 2f, r, 0.014f * k.BT);
            }
        }

        private static void Head(MeshBuilder wood, MeshBuilder metal, MeshBuilder linen,
                                 KwRudderKit k)
        {
            float T = k.T;
            float zTop = k.HeadBase;
            float half = 0.09f * T;
            float coll = half + 0.008f;
            float link = 0.15f * T;

            Solid.Box(wood, new Vector3(-half, -half, zTop), new Vector3(half, half, zTop + link));
            Solid.Box(metal, new Vector3(-coll, -coll, zTop + link - 0.05f * T),
                      new Vector3(coll, coll, zTop + link + 0.010f * T));

            if (KwRudderLinkShapes.Yoked(wood, metal, k, 0.036f * T, 10))
            {
                return;
            }

            Vector3 hub = new Vector3(half, 0f, zTop + 0.07f * T);
            Vector3 reach = k.TillerTo(new Vector3(1.15f * k.S, 0f, zTop + 0.12f * T));
            KwRound.Taper(wood, hub, reach, 0.04f * T, 0.03f * T, 10);

            // The linen grip is drawn first. The metal sleeve's first distance is clear less
            // 0.010, which ties it to the tiller's far end.
            Grip(linen, hub, reach, 0.038f * T);
            KwRudderShapes.Sleeve(metal, hub, reach, (reach - hub).magnitude - 0.010f,
                                  0.050f * T, 0.035f * T, 10);
            KwRudderLinkShapes.Grip(wood, metal, k, reach);
        }

        private static void Grip(MeshBuilder linen, Vector3 from, Vector3 to, float r)
        {
            Vector3 d = (to - from).normalized;
            float clear = (to - from).magnitude;

            // The sleeve values are clear·0.62 and clear·0.34. The rings below fill the span from
            // 0.62 to 0.96 of the way from from to to.
            KwRudderShapes.Sleeve(linen, from, to, clear * 0.62f, clear * 0.34f, r, 10);
            for (int i = 0; i < Turns; i++)
            {
                // Ring i sits in the middle of slice i. With Turns = 7, each slice is clear·0.34/7
                // long, so ring 0 lands at about clear·0.644.
                KwRound.Ring(linen, from + d * (clear * 0.62f + (i + 0.5f) * clear * 0.34f / Turns),
                             d, r, 0.005f, 10, 4);
            }
        }
    }
}
