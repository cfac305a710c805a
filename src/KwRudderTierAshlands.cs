/*
 * Builds the Ashlands rudder tier as a KwRudderTier whose Fixed and Blade delegates draw into
 * builders taken from a KwRudderKit by look. Straps adds flametal gudgeons with ember bands at the
 * Gudgeons heights. Blade draws the stock, a collar, five boards, the Cap edging, one pintle per
 * Gudgeons entry and then the Head. Every size is a constant, or a constant scaled by a kit value
 * such as k.T, k.B, k.BT or k.S. Head skips its tiller whenever KwRudderLinkShapes.Yoked returns
 * true.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>Ashwood-and-flametal rudder.</summary>
    public static class KwRudderTierAshlands
    {
        /// <summary>
        /// Fixed and Blade point at the private builders below, and each is handed a KwRudderKit to
        /// draw with.
        /// </summary>
        public static KwRudderTier Tier { get; } = new KwRudderTier(
            "ashlands",
            "Rudder, Ashlands",
            "ashwood and flametal",
            new Vector2[]
            {
                new Vector2(0.05f, 0.80f),
                new Vector2(0.25f, 1.12f),
                new Vector2(1.50f, 1.15f),
                new Vector2(2.20f, 0.78f),
                new Vector2(2.60f, 0.15f),
            })
        {
            Made = "A deep ashwood blade capped and strapped in flametal, its seams faintly glowing.",
            Recipe = new[] { ("Blackwood", 12), ("FlametalNew", 6) },
            Steering = 1.30f,
            StockRadius = 0.075f,
            BladeHalf = 0.05f,
            Wood = KwLook.Ashwood,
            Fitting = KwLook.Flametal,
            Rod = KwLook.Flametal,
            Fixed = Straps,
            Blade = Blade,
        };

        private const int Boards = 5;
        private const int StrapStuds = 3;

        /// <summary>
        /// Both Straps (scaled by k.Top) and Blade (through k.OnBlade) read these fractions, so
        /// changing an entry moves a strap and its pintle together.
        /// </summary>
        private static readonly float[] Gudgeons = { 0.10f, 0.37f, 0.64f };

        private static void Straps(KwRudderKit k)
        {
            var flame = k.Fixed(KwLook.Flametal);
            var ember = k.Fixed(KwLook.Ember);

            float rod = 0.11f * k.T;
            float off = 0.022f;
            float lip = 0.01f * k.T;

            foreach (float g in Gudgeons)
            {
                float center = g * k.Top;
                // This centres the ember band on the rod span, because the band's midpoint comes
                // out at center + rod / 2. At k.T = 1, rod is 0.11 and lip is 0.01, so z0 is
                // center + 0.05 and the band ends at center + 0.06.
                float z0 = center + (rod - lip) / 2f;

                KwRudderShapes.Gudgeon(flame, k, center, rod, off, 10);
                KwRudderShapes.PostBand(ember, k.Fit, z0, lip, off + 0.003f);
                Solid.Log(ember, k.Pivot + new Vector3(0f, 0f, z0), k.Pivot + new Vector3(0f, 0f, z0 + lip),
                          k.Stock + off + 0.003f, 10);
            }
        }

        private static void Blade(KwRudderKit k)
        {
            var wood = k.Blade(KwLook.Ashwood);
            var flame = k.Blade(KwLook.Flametal);
            var ember = k.Blade(KwLook.Ember);

            KwRudderShapes.Stock(wood, k, 0.20f * k.S, 10);

            // The second value is Foot - StockFoot plus 0.10·B. This is the same start-and-extent
            // form that Pintle passes as z1 - z0, so the collar reaches 0.10·B past Foot.
            KwRudderShapes.Collar(flame, k, k.StockFoot, k.Foot - k.StockFoot + 0.10f * k.B, 0.012f, 10);

            // Foot to Tip is split into Boards equal slices, and each Board ends where the next
            // begins, so the boards leave no gap between them.
            float step = (k.Tip - k.Foot) / Boards;
            for (int i = 0; i < Boards; i++)
            {
                KwRudderShapes.Board(wood, k, k.Foot + i * step, k.Foot + (i + 1) * step,
                                     k.Fore, k.Half);
            }

            Cap(flame, ember, k);

            foreach (float g in Gudgeons)
            {
                Pintle(flame, k, k.OnBlade(g) - 0.015f);
            }

            Head(wood, flame, ember, k);
        }

        private static void Cap(MeshBuilder flame, MeshBuilder ember, KwRudderKit k)
        {
            float r = k.Half + 0.008f;
            float collarDown = 0.07f * k.B;

            // flametal runs the exposed fore edge
            KwRudderShapes.EdgeStrip(flame, k, k.Foot, k.Tip, -0.01f, collarDown, r);

            KwRudderShapes.FootBinding(flame, k, 0.02f * k.BT, 0.045f * k.BT, r);

            // The ember strip starts 0.045·BT above Foot, the same figure given to FootBinding. It
            // ends at the height that Reach returns for collarDown + 0.05·B.
            float capTop = k.Reach(collarDown + 0.05f * k.B);
            KwRudderShapes.EdgeStrip(ember, k, k.Foot + 0.045f * k.BT, capTop, collarDown - 0.01f,
                                     0.012f * k.BT, k.Half + 0.004f);
        }

        private static void Pintle(MeshBuilder flame, KwRudderKit k, float z1)
        {
            float z0 = z1 - 0.08f * k.BT;
            float mid = (z0 + z1) / 2f;
            float off = 0.012f;
            // The plates' aft value is 60% of AftAt at the pintle's midpoint, negated.
            float aft = -0.6f * k.AftAt(mid);

            KwRudderShapes.Plates(flame, k.Fore, aft, z0, z1, k.Half, off);
            KwRudderShapes.Collar(flame, k, z0, z1 - z0, 0.014f, 10);
            // The divisor 2 equals StrapStuds - 1, so the three studs fall at t = 0, 0.5 and 1,
            // running from -0.14·B to aft + 0.05·B. A different StrapStuds needs that divisor
            // changed to keep studs on both ends.
            for (int i = 0; i < StrapStuds; i++)
            {
                KwRudderShapes.Studs(flame, Mathf.Lerp(-0.14f * k.B, aft + 0.05f * k.B, i / 2f),
                                     mid, k.Half + off, 0.016f * k.BT);
            }
        }

        private static void Head(MeshBuilder wood, MeshBuilder flame, MeshBuilder ember, KwRudderKit k)
        {
            float T = k.T;
            float zTop = k.HeadBase;
            float half = 0.10f * T;
            float coll = half + 0.010f;
            float link = 0.17f * T;

            Solid.Box(wood, new Vector3(-half, -half, zTop), new Vector3(half, half, zTop + link));
            Solid.Box(flame, new Vector3(-coll, -coll, zTop + link - 0.06f * T),
                      new Vector3(coll, coll, zTop + link + 0.012f * T));

            // A true result ends Head here, so the hub, tapered tiller, sleeves and Grip are drawn
            // only when Yoked returns false. The head box and collar above are drawn in both
            // cases.
            if (KwRudderLinkShapes.Yoked(wood, flame, k, 0.04f * T, 10))
            {
                return;
            }

            Vector3 hub = new Vector3(half, 0f, zTop + 0.08f * T);
            Vector3 reach = k.TillerTo(new Vector3(1.20f * k.S, 0f, zTop + 0.13f * T));
            KwRound.Taper(wood, hub, reach, 0.045f * T, 0.032f * T, 10);

            // clear is the distance from hub to reach. The flametal sleeve's first distance value
            // is clear less 0.10·T, which ties it to the tiller's far end. The ember sleeve uses a
            // fixed 0.05·T.
            float clear = (reach - hub).magnitude;
            KwRudderShapes.Sleeve(ember, hub, reach, 0.05f * T, 0.012f * T, 0.049f * T, 10);
            KwRudderShapes.Sleeve(flame, hub, reach, clear - 0.10f * T, 0.12f * T, 0.037f * T, 10);
            KwRudderLinkShapes.Grip(wood, flame, k, reach);
        }
    }
}
