using UnityEngine;

namespace Broadside
{
    // Shapes of the steering gear: the yoke on the rudder stock, the tiller
    // peg, and the pivoting helm on its post with its line or rod ends.
    public static class KwRudderLinkShapes
    {
        public const float EyeRadius = 0.024f;
        private const float Eye = 0.007f;
        public const float Pin = 0.016f;
        private const float PegRadius = 0.02f;
        public const float Boss = 0.05f;
        private const float RodRadius = 0.012f;
        public const float Bar = 0.03f;
        public const float PostHalf = 0.055f;

        // A bar across the stock at the yoke's height, with a sleeve and an
        // end on each side.
        public static void Yoke(MeshBuilder wood, MeshBuilder fitting, KwRudderKit k, float r, int sides)
        {
            float z = k.YokeZ;
            float half = k.Lay.Half;
            // The bar stops 0.015 short of each yoke end so the end fitting stands clear of the
            // wood.
            YokeBar(wood, new Vector3(0f, -(half - 0.015f), z), new Vector3(0f, half - 0.015f, z), r, sides);
            foreach (float s in new[] { 1f, -1f })
            {
                // Sleeves sit from 0.07 to 0.035 in from each end, inside the end fitting at half.
                float y = s * (half - 0.07f);
                YokeBar(fitting, new Vector3(0f, y, z), new Vector3(0f, y + s * 0.035f, z), r + 0.006f, sides);
                End(fitting, new Vector3(0f, s * half, z), k.Tier.Rod.HasValue);
            }
        }

        // A square bar for four sides, a round log otherwise.
        private static void YokeBar(MeshBuilder b, Vector3 from, Vector3 to, float r, int sides)
        {
            if (sides == 4)
            {
                // The box grows only in x and z because the bar runs along y.
                Solid.Box(b, Vector3.Min(from, to) - new Vector3(r, 0f, r), Vector3.Max(from, to) + new Vector3(r, 0f, r));
            }
            else
            {
                Solid.Log(b, from, to, r, sides);
            }
        }

        // The quadrant for a geared lay, the yoke for a yoked one; true where
        // either was built.
        public static bool Yoked(MeshBuilder wood, MeshBuilder fitting, KwRudderKit k, float r, int sides)
        {
            if (k.Lay.Geared)
            {
                KwGearShapes.Quadrant(wood, fitting, k);
                // A geared lay counts as yoked even though no yoke is built.
                return true;
            }
            if (k.Lay.Yoked)
            {
                Yoke(wood, fitting, k, r, sides);
            }
            return k.Lay.Yoked;
        }

        // A tiller lay gets a peg at the given end.
        public static void Grip(MeshBuilder wood, MeshBuilder fitting, KwRudderKit k, Vector3 end)
        {
            if (k.Lay.Kind == KwRudderHelm.Tiller)
            {
                Peg(wood, fitting, end);
            }
        }

        // An upright wooden peg with a ring just below its top.
        public static void Peg(MeshBuilder wood, MeshBuilder fitting, Vector3 end)
        {
            float height = 0.15f;
            // The peg stands 0.15 below the end and rises one radius above it, so its top is
            // rounded over the end.
            Solid.Log(wood, end + new Vector3(0f, 0f, PegRadius), end - new Vector3(0f, 0f, height), PegRadius, 8);
            // The ring sits one Bar below the end, just under the peg's top.
            KwRound.Ring(fitting, end - new Vector3(0f, 0f, Bar), KwRudderShapes.Up, EyeRadius, 0.006f, 10, 4);
        }

        // The deck's part of the gear: post bearings for a geared lay, and for
        // a lined lay the pivot post and the helm.
        public static void Deck(KwRudderKit k)
        {
            KwRudderTier tier = k.Tier;
            if (k.Lay.Geared)
            {
                // Post bearings are built for every geared lay; the return below still follows for
                // any kind other than lines.
                KwGearFittings.PostBearings(k.Fixed(tier.Fitting), k);
            }
            if (k.Lay.Kind != KwRudderHelm.Lines)
            {
                return;
            }
            PivotPost(k.Fixed(tier.Wood), k.Fixed(tier.Fitting), k.Lay);
            // The helm is built into its own meshes so it can be turned apart from the fixed
            // parts.
            Helm(k.Helm(tier.Wood), k.Helm(tier.Fitting), k.Lay.Half, tier.Rod.HasValue);
        }

        // A line or rod end: a short pin where rods are used, an eye otherwise.
        private static void End(MeshBuilder fitting, Vector3 at, bool rods)
        {
            if (rods)
            {
                // A pin of 2 × Bar height, centred on the end, for a rod's eye to drop over.
                Solid.Log(fitting, at - new Vector3(0f, 0f, Bar), at + new Vector3(0f, 0f, Bar), 0.01f, 6);
            }
            else
            {
                KwRound.Ring(fitting, at, Vector3.right, EyeRadius, Eye, 10, 4);
            }
        }

        // The post the helm pivots on: a square post on a plate, a band near
        // its top, and a pin up to the pivot with its head.
        private static void PivotPost(MeshBuilder wood, MeshBuilder fitting, KwRudderLay lay)
        {
            Vector3 origin = new Vector3(lay.Reach, 0f, lay.Deck);
            float bolt = 0.94f;
            float half = PostHalf;
            Solid.Box(wood, origin + new Vector3(-half, -half, -0.04f), origin + new Vector3(half, half, bolt));
            // The plate rises only to RodRadius, a thin sheet under the post.
            Solid.Box(fitting, origin + new Vector3(-0.09f, -0.09f, -0.005f), origin + new Vector3(0.09f, 0.09f, RodRadius));
            Solid.Box(fitting, origin + new Vector3(-half - 0.006f, -half - 0.006f, bolt - 0.06f), origin + new Vector3(half + 0.006f, half + 0.006f, bolt - 0.025f));
            Vector3 pivot = lay.Pivot;
            // The pin starts just inside the post top and rises to just above the pivot, where the
            // head caps it.
            Solid.Log(fitting, origin + new Vector3(0f, 0f, bolt - PegRadius), pivot + new Vector3(0f, 0f, 0.062f), Pin, 8);
            Solid.Log(fitting, pivot + new Vector3(0f, 0f, 0.054f), pivot + new Vector3(0f, 0f, 0.07f), 0.026f, 8); // bolt head
        }

        // The helm: a hub, a crossbar with a sleeve and an end on each side,
        // and a tapered tiller arm with a peg at its tip.
        private static void Helm(MeshBuilder wood, MeshBuilder fitting, float half, bool rods)
        {
            // The hub reaches 0.045 below the pivot and Boss above it, wide as it is tall.
            Solid.Log(fitting, new Vector3(0f, 0f, -0.045f), new Vector3(0f, 0f, Boss), Boss, 10);
            Solid.Log(wood, new Vector3(0f, -(half - 0.015f), 0f), new Vector3(0f, half - 0.015f, 0f), Bar, 8);
            foreach (float s in new[] { 1f, -1f })
            {
                Solid.Log(fitting, new Vector3(0f, s * (half - 0.07f), 0f), new Vector3(0f, s * (half - 0.035f), 0f), 0.036f, 8);
                End(fitting, new Vector3(0f, s * half, 0f), rods);
            }
            Vector3 tip = new Vector3(KwRudderLay.Handle, 0f, 0f);
            // The arm starts 0.04 out, clear of the hub, and passes the tip by one Bar so it meets
            // the peg.
            KwRound.Taper(wood, new Vector3(0.04f, 0f, 0f), tip + new Vector3(Bar, 0f, 0f), 0.034f, 0.027f, 8); // The tiller arm.
            Peg(wood, fitting, tip);
        }

        // A rod along the span with an eye at each end.
        public static void Rod(MeshBuilder rod, Vector3 span)
        {
            // Both ends are cut back by the eye's radius so the rod meets the rings and does not
            // run through them.
            Vector3 cut = span.normalized * PegRadius;
            Solid.Log(rod, cut, span - cut, RodRadius, 6);
            foreach (Vector3 at in new[] { Vector3.zero, span })
            {
                KwRound.Ring(rod, at, KwRudderShapes.Up, PegRadius, Eye, 10, 4);
            }
        }
    }
}
