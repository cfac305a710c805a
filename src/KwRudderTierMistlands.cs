/*
 * Builds the Mistlands rudder tier. The fixed side gets Yggdrasil-wood gudgeons with eitr bands.
 * The blade is one piece with eitr inlay lines and a round head. Collars and Blade are the Fixed
 * and Blade delegates, and they draw into builders fetched from the kit by look. Blade draws the
 * stock and a single Board from Foot to Tip, then Inlay, then Head. Head adds a tapered tiller
 * only when KwRudderLinkShapes.Yoked returns false.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>Yggdrasil-wood rudder inlaid with glowing eitr.</summary>
    public static class KwRudderTierMistlands
    {
        public static KwRudderTier Tier { get; } = new KwRudderTier(
            "mistlands",
            "Rudder, Mistlands",
            "Yggdrasil wood and eitr",
            new Vector2[]
            {
                new Vector2(0.05f, 0.55f),
                new Vector2(0.30f, 0.95f),
                new Vector2(0.90f, 1.10f),
                new Vector2(1.70f, 1.02f),
                new Vector2(2.30f, 0.60f),
                new Vector2(2.60f, 0.12f),
            })
        {
            Made = "A pale Yggdrasil-wood blade in one piece, inlaid with glowing eitr.",
            Recipe = new[] { ("YggdrasilWood", 12), ("Eitr", 4) },
            Steering = 1.25f,
            StockRadius = 0.07f,
            BladeHalf = 0.045f,
            Wood = KwLook.Yggdrasil,
            Fitting = KwLook.Eitr,
            Fixed = Collars,
            Blade = Blade,
        };

        private static readonly float[] Gudgeons = { 0.10f, 0.37f, 0.64f };
        /// <summary>
        /// These are the fractions of the Foot-to-cut span where Inlay places a crosswise line.
        /// </summary>
        private static readonly float[] Lines = { 1f / 3f, 2f / 3f };

        private static void Collars(KwRudderKit k)
        {
            var wood = k.Fixed(KwLook.Yggdrasil);
            var glow = k.Fixed(KwLook.Eitr);

            float rod = 0.09f * k.T;
            float off = 0.030f;
            float band = 0.012f * k.T;
            foreach (float g in Gudgeons)
            {
                float center = g * k.Top;
                // This centres the eitr band in the gudgeon. At T = 1, rod is 0.09 and band is 0.012,
                // so z0 is center + 0.039 and the band ends at center + 0.051.
                float z0 = center + (rod - band) / 2f;

                KwRudderShapes.Gudgeon(wood, k, center, rod, off, 12);
                KwRudderShapes.PostBand(glow, k.Fit, z0, band, off + 0.004f);
                // The ring uses the same off + 0.004 clearance as the PostBand above it, and 12
                // sides to match the gudgeon.
                Solid.Log(glow, k.Pivot + new Vector3(0f, 0f, z0),
                          k.Pivot + new Vector3(0f, 0f, z0 + band), k.Stock + off + 0.004f, 12);
            }
        }

        private static void Blade(KwRudderKit k)
        {
            var wood = k.Blade(KwLook.Yggdrasil);
            var eitr = k.Blade(KwLook.Eitr);

            KwRudderShapes.Stock(wood, k, 0.20f * k.S, 12);
            KwRudderShapes.Board(wood, k, k.Foot, k.Tip, k.Fore, k.Half);

            Inlay(eitr, k);
            Head(wood, eitr, k);
        }

        private static void Inlay(MeshBuilder eitr, KwRudderKit k)
        {
            float r = k.Half + 0.003f;
            // inboard of the edge
            float margin = 0.10f * k.B;
            float w = 0.014f * k.BT;
            float fore = k.Fore - 0.10f * k.B;
            // cut is the height that Reach returns for margin + 0.12·B. The edge strip ends at
            // cut, and the lines are placed by fraction between Foot and cut.
            float cut = k.Reach(margin + 0.12f * k.B);

            KwRudderShapes.EdgeStrip(eitr, k, k.Foot + 0.08f * k.B, cut, margin, w, r);

            foreach (float f in Lines)
            {
                float z = Mathf.Lerp(k.Foot, cut, f);
                // Each line starts margin in from -AftAt(z) and ends 0.10·B short of Fore.
                float aft = margin - k.AftAt(z);
                Solid.Box(eitr, new Vector3(aft, -r, z), new Vector3(fore, r, z + w));
            }
        }

        private static void Head(MeshBuilder wood, MeshBuilder eitr, KwRudderKit k)
        {
            float T = k.T;
            float zTop = k.HeadBase;
            float top = 0.10f * T;
            float link = 0.16f * T;

            Solid.Log(wood, new Vector3(0f, 0f, zTop), new Vector3(0f, 0f, zTop + link), top, 6);
            // This is a single eitr ring, 0.015·T tall and 0.004 wider than the head log, set
            // 0.10·T above HeadBase.
            Solid.Log(eitr, new Vector3(0f, 0f, zTop + 0.10f * T),
                      new Vector3(0f, 0f, zTop + 0.10f * T + 0.015f * T), top + 0.004f, 6);

            if (KwRudderLinkShapes.Yoked(wood, eitr, k, 0.034f * T, 12))
            {
                return;
            }

            Vector3 hub = new Vector3(top - 0.01f, 0f, zTop + 0.07f * T);
            Vector3 reach = k.TillerTo(new Vector3(1.15f * k.S, 0f, zTop + 0.13f * T));
            KwRound.Taper(wood, hub, reach, 0.04f * T, 0.026f * T, 12);

            float clear = (reach - hub).magnitude;
            float from = clear * 0.86f;
            // The radius is the Lerp of the two values passed to Taper at 0.86, the same fraction
            // used for from, plus 0.004. At k.T = 1 that gives 0.02796 + 0.004, about 0.032.
            KwRudderShapes.Sleeve(eitr, hub, reach, from, 0.015f * T,
                                  Mathf.Lerp(0.04f, 0.026f, 0.86f) * T + 0.004f, 12);
            KwRudderLinkShapes.Grip(wood, eitr, k, reach);
        }
    }
}
