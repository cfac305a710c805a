/*
 * Builds the Black Forest rudder tier. The fixed side gets bronze gudgeons with two nails each.
 * The blade gets five fine-wood boards with resin seams, bronze nail rows and a bronze-collared
 * head. Straps and Blade are the Fixed and Blade delegates, and they draw into builders taken from
 * the KwRudderKit by look. Head draws the tiller only when KwRudderLinkShapes.Yoked returns false.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>Fine wood rudder bronzed together, hung on bronze straps.</summary>
    public static class KwRudderTierBlackForest
    {
        public static KwRudderTier Tier { get; } = new KwRudderTier(
            "blackforest",
            "Rudder, Black Forest",
            "fine wood, resin and bronze",
            new Vector2[]
            {
                new Vector2(0.05f, 0.85f),
                new Vector2(0.80f, 0.90f),
                new Vector2(1.60f, 0.80f),
                new Vector2(2.20f, 0.45f),
                new Vector2(2.45f, 0.10f),
            })
        {
            Made = "Fitted fine-wood boards, resin in the seams, bronze-nailed and hung on bronze straps.",
            Recipe = new[] { ("FineWood", 10), ("Resin", 6), ("BronzeNails", 16) },
            Steering = 1.05f,
            StockRadius = 0.06f,
            BladeHalf = 0.04f,
            Wood = KwLook.FineWood,
            Fitting = KwLook.Bronze,
            Fixed = Straps,
            Blade = Blade,
        };

        private const int Boards = 5;

        private static readonly float[] Gudgeons = { 0.10f, 0.37f, 0.64f };
        /// <summary>
        /// These are the nail rows, as fractions of k.B. Nails drops a row at any height where
        /// AftAt is too small for it.
        /// </summary>
        private static readonly float[] Rows = { 0.30f, 0.62f };
        /// <summary>
        /// These are fractions of k.Fit.PostDepth, and each gudgeon gets one nail at each.
        /// </summary>
        private static readonly float[] PostNails = { 0.30f, 0.75f };

        private static void Straps(KwRudderKit k)
        {
            var bronze = k.Fixed(KwLook.Bronze);

            float rod = 0.07f * k.T;
            float off = 0.014f;
            foreach (float g in Gudgeons)
            {
                float center = g * k.Top;
                KwRudderShapes.Gudgeon(bronze, k, center, rod, off, 10);
                foreach (float d in PostNails)
                {
                    // Each nail sits halfway up the gudgeon span at center + rod / 2, offset by
                    // off beyond PostHalf.
                    KwRudderShapes.Studs(bronze, d * k.Fit.PostDepth, center + rod / 2f,
                                         k.Fit.PostHalf + off, 0.014f * k.T);
                }
            }
        }

        private static void Blade(KwRudderKit k)
        {
            var wood = k.Blade(KwLook.FineWood);
            var resin = k.Blade(KwLook.Resin);
            var bronze = k.Blade(KwLook.Bronze);

            KwRudderShapes.Stock(wood, k, 0.20f * k.S, 10);

            // staves are fitted close, so the band below is thin
            float step = (k.Tip - k.Foot) / Boards;
            float band = 0.007f * k.BT;
            for (int i = 0; i < Boards; i++)
            {
                float z0 = k.Foot + i * step;
                KwRudderShapes.Board(wood, k, z0, z0 + step, k.Fore, k.Half);
                // Resin goes only on the inner seams, so five boards get four bands. Each band is
                // 2·band = 0.014·BT tall, centred on its seam, and drawn 0.003 thicker than a
                // board.
                if (i > 0)
                {
                    KwRudderShapes.Board(resin, k, z0 - band, z0 + band, k.Fore, k.Half + 0.003f);
                }
                // Each board gets one set of nail rows at its mid height.
                Nails(bronze, k, z0 + step / 2f);
            }

            Head(wood, bronze, k);
        }

        private static void Nails(MeshBuilder bronze, KwRudderKit k, float z)
        {
            foreach (float row in Rows)
            {
                float y = -row * k.B;
                // A row is kept only where AftAt(z) exceeds its distance by 0.06·B. With k.B = 1,
                // the 0.62 row needs AftAt above 0.68 at that height, and otherwise that row is
                // skipped.
                if (k.AftAt(z) > (row + 0.06f) * k.B)
                {
                    KwRudderShapes.Studs(bronze, y, z, k.Half, 0.013f * k.BT);
                }
            }
        }

        private static void Head(MeshBuilder wood, MeshBuilder bronze, KwRudderKit k)
        {
            float T = k.T;
            float zTop = k.HeadBase;
            float half = 0.08f * T;
            float coll = half + 0.006f;

            Solid.Box(wood, new Vector3(-half, -half, zTop), new Vector3(half, half, zTop + 0.15f * T));
            Solid.Box(bronze, new Vector3(-coll, -coll, zTop + 0.10f * T),
                      new Vector3(coll, coll, zTop + 0.13f * T));

            // A true result returns before the hub, the tiller taper, the bronze sleeve and Grip.
            // The head box and collar above are drawn either way.
            if (KwRudderLinkShapes.Yoked(wood, bronze, k, 0.035f * T, 8))
            {
                return;
            }

            Vector3 hub = new Vector3(half, 0f, zTop + 0.07f * T);
            Vector3 reach = k.TillerTo(new Vector3(1.10f * k.S, 0f, zTop + 0.12f * T));
            KwRound.Taper(wood, hub, reach, 0.04f * T, 0.028f * T, 8);

            float clear = (reach - hub).magnitude;
            // The sleeve's first distance is clear less 0.06·T, so it follows the tiller's far end
            // however long TillerTo makes the tiller.
            KwRudderShapes.Sleeve(bronze, hub, reach, clear - 0.06f * T, 0.065f * T, 0.033f * T, 8);
            KwRudderLinkShapes.Grip(wood, bronze, k, reach);
        }
    }
}
