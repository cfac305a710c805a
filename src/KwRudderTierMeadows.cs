/*
 * Builds the Meadows rudder tier. The fixed side gets leather lashings around the post. The blade
 * gets four gapped planks with leather ties, two battens and a lashed tiller. Lash and Blade are
 * the Fixed and Blade delegates. Blade calls Plank once per plank, then Batten once per Battens
 * entry, then Tiller. Plank heights and batten straps both come from the same step, which is Foot
 * to Tip divided by Planks.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>Plank-and-lash rudder.</summary>
    public static class KwRudderTierMeadows
    {
        public static KwRudderTier Tier { get; } = new KwRudderTier(
            "meadows",
            "Rudder, Meadows",
            "wood and leather",
            new Vector2[]
            {
                new Vector2(0.05f, 0.75f),
                new Vector2(0.50f, 0.80f),
                new Vector2(1.10f, 0.78f),
                new Vector2(1.70f, 0.60f),
                new Vector2(2.10f, 0.32f),
                new Vector2(2.30f, 0.12f),
            })
        {
            Made = "Rough planks lashed together with leather thongs.",
            Recipe = new[] { ("Wood", 12), ("LeatherScraps", 6) },
            Steering = 1.0f,
            StockRadius = 0.06f,
            BladeHalf = 0.04f,
            Wood = KwLook.Planks,
            Fitting = KwLook.Leather,
            Fixed = Lash,
            Blade = Blade,
        };

        private const int Planks = 4;
        private const int Turns = 3;
        /// <summary>
        /// Gap / 2 is trimmed from each end of every plank, so neighbouring planks stand Gap apart.
        /// </summary>
        private const float Gap = 0.012f;
        private const float Thong = 0.012f;

        private static readonly float[] Lashings = { 0.14f, 0.60f };
        private static readonly float[] Battens = { 0.30f, 0.58f };
        /// <summary>
        /// This holds one aft offset per plank and is read by index in Blade, so it needs at least
        /// Planks entries or ByEye[i] throws.
        /// </summary>
        private static readonly float[] ByEye = { 0f, -0.05f, 0.03f, -0.02f };

        private static void Lash(KwRudderKit k)
        {
            var leather = k.Fixed(KwLook.Leather);

            float w = 0.022f * k.T;
            float step = 0.036f * k.T;
            foreach (float g in Lashings)
            {
                for (int i = 0; i < Turns; i++)
                {
                    // Turns bands climb from g·Top in steps of 0.036·T. Each band is 0.022·T tall,
                    // so at k.T = 1 the gap between turns is 0.014.
                    float z0 = g * k.Top + i * step;
                    KwRudderShapes.PostBand(leather, k.Fit, z0, w, 0.012f);
                    KwRound.Ring(leather, k.Pivot + new Vector3(0f, 0f, z0 + w / 2f),
                                 KwRudderShapes.Up, k.Stock + Thong, w / 2f, 10, 4);
                }
            }
        }

        private static void Blade(KwRudderKit k)
        {
            var wood = k.Blade(KwLook.Planks);
            var leather = k.Blade(KwLook.Leather);

            KwRudderShapes.Stock(wood, k, 0.22f * k.S, 6);

            float step = (k.Tip - k.Foot) / Planks;
            for (int i = 0; i < Planks; i++)
            {
                // If Foot were 0 and Tip 2, step would be 0.5, and the first plank would span
                // 0.006 to 0.494.
                Plank(wood, leather, k, k.Foot + i * step + Gap / 2f, k.Foot + (i + 1) * step - Gap / 2f, ByEye[i]);
            }

            foreach (float c in Battens)
            {
                Batten(wood, leather, k, -c * k.B, step);
            }

            Tiller(wood, leather, k);
        }

        private static void Plank(MeshBuilder wood, MeshBuilder leather, KwRudderKit k,
                                  float z0, float z1, float byEye)
        {
            float zMid = (z0 + z1) / 2f;
            // byEye moves a plank's aft value by a fraction of k.B. For example, 0.03 at index 2
            // makes it 0.03·B more negative.
            float aft = -(k.AftAt(zMid) + byEye * k.B);
            float lash = 0.012f * k.BT;

            Solid.Box(wood, new Vector3(aft, -k.Half, z0), new Vector3(k.Fore, k.Half, z1));
            KwRound.Ring(leather, new Vector3(0f, 0f, zMid), KwRudderShapes.Up,
                         k.Stock + 0.008f, lash, 10, 4);
            Solid.Box(leather, new Vector3(-0.13f * k.B, -k.Half - 0.008f, zMid - lash),
                      new Vector3(-k.Stock, k.Half + 0.008f, zMid + lash));
        }

        private static void Batten(MeshBuilder wood, MeshBuilder leather, KwRudderKit k,
                                   float x, float step)
        {
            float hw = 0.035f * k.BT;
            float t = 0.025f * k.BT;
            float tip = k.Reach(-x + 0.06f * k.B);
            float r = k.Half + t + 0.006f;

            KwRudderShapes.Plates(wood, x - hw, x + hw, k.Foot + 0.03f * k.B, tip, k.Half, t);
            // The loop starts at Foot + step / 2, which is each plank's mid height because the Gap
            // trim is symmetric. It stops below tip, so straps appear only where the batten
            // reaches.
            for (float z = k.Foot + step / 2f; z < tip; z += step)
            {
                Solid.Box(leather, new Vector3(x - 1.4f * hw, -r, z - Thong * k.BT),
                          new Vector3(x + 1.4f * hw, r, z + Thong * k.BT));
            }
        }

        private static void Tiller(MeshBuilder wood, MeshBuilder leather, KwRudderKit k)
        {
            float T = k.T;
            // Under a yoke, the rings and tiller height use k.YokeZ. Otherwise the height is tied
            // to k.HeadBase and k.T.
            float z = k.Lay.Yoked ? k.YokeZ : k.HeadBase - 0.02f + 0.12f * T;
            float rod = 0.035f * T;

            foreach (float off in new[] { -0.05f, 0.05f })
            {
                KwRound.Ring(leather, new Vector3(0f, 0f, z + off * T), KwRudderShapes.Up,
                             k.Stock + 0.008f, 0.012f * T, 10, 4);
            }

            // A true result skips the tiller log, its rings and the Peg. The two rings above are
            // drawn either way.
            if (KwRudderLinkShapes.Yoked(wood, leather, k, rod, 6))
            {
                return;
            }

            Vector3 hub = new Vector3(-k.Stock - 0.03f, 0f, z);
            Vector3 reach = k.TillerTo(new Vector3(1.00f * k.S, 0f, z + 0.06f * T));
            Solid.Log(wood, hub, reach, rod, 6);

            Vector3 axis = (reach - hub).normalized;
            foreach (float c in new[] { 0.06f, 0.10f })
            {
                KwRound.Ring(leather, hub + axis * (k.Stock + 0.03f + c * k.S), axis,
                             rod + 0.006f, 0.012f * T, 8, 4);
            }

            // The Peg is added only for the Tiller helm kind, not for any other kind that reaches
            // this line.
            if (k.Lay.Kind == KwRudderHelm.Tiller)
            {
                KwRudderLinkShapes.Peg(wood, leather, reach);
            }
        }
    }
}
