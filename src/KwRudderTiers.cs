using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The tier roster: one record per wood the rudder is built in, in the order the
    /// workbench cycles through it. What tier an existing rudder is comes from its
    /// model prefab's name, so the roster has to answer both ways.
    /// </summary>
    public static class KwRudderTiers
    {
        /// <summary>True for a known tier that the recipe sheet no longer offers.</summary>
        public static bool Held(string prefab)
        {
            // A name that matches no tier is not held: an unknown rudder is never treated as
            // withdrawn.
            KwRudderTier tier = Of(prefab);
            if (tier == null) return false;
            // Compared by reference, since the roster entries are the same single Tier instances
            // that Offered lists.
            foreach (KwRudderTier offered in Offered)
                if (ReferenceEquals(offered, tier)) return false;
            return true;
        }

        public static KwRudderTier Of(string prefab)
        {
            // First match wins, so two tiers sharing a prefab name would resolve to the earlier
            // one in All.
            foreach (KwRudderTier tier in All)
                if (tier.Prefab == prefab) return tier;
            return null;
        }

        /// <summary>
        /// Reads the tier off a placed rudder by name first, then by the name of its
        /// model's mesh, which starts with the tier's prefab name.
        /// </summary>
        public static KwRudderTier Of(GameObject piece)
        {
            KwRudderTier named = Of(Utils.GetPrefabName(piece));
            if (named != null) return named;
            // Fallback for a piece whose own prefab name gives no tier; the mesh name carries the
            // prefab name followed by an underscore.
            Transform model = piece.transform.Find("model");
            MeshFilter filter = model != null ? model.GetComponent<MeshFilter>() : null;
            // With no model, filter or mesh the name is empty, and no tier matches an empty name,
            // so the result is null.
            string mesh = filter != null && filter.sharedMesh != null ? filter.sharedMesh.name : "";
            foreach (KwRudderTier tier in All)
                if (mesh.StartsWith(tier.Prefab + "_", System.StringComparison.Ordinal))
                    return tier;
            return null;
        }

        /// <summary>Every tier, in the order the workbench cycles through them.</summary>
        public static IReadOnlyList<KwRudderTier> All { get; } = new[]
        {
            KwRudderTierMeadows.Tier, KwRudderTierBlackForest.Tier, KwRudderTierSwamp.Tier,
            KwRudderTierMountains.Tier, KwRudderTierPlains.Tier, KwRudderTierMistlands.Tier,
            KwRudderTierAshlands.Tier,
        };

        /// <summary>The tiers the recipe sheet offers.</summary>
        public static IReadOnlyList<KwRudderTier> Offered { get; } = new[]
        {
            KwRudderTierMeadows.Tier, KwRudderTierBlackForest.Tier,
        };
    }

    /// <summary>
    /// The swamp rudder: dark bark-wood boards with iron fittings, iron bands at the
    /// gudgeons nailed into the post, studded iron plates on the blade, and a head
    /// banded in iron.
    /// </summary>
    public static class KwRudderTierSwamp
    {
        private const int Boards = 4;
        /// <summary>
        /// Heights as shares of the post's top; Straps and Blades both read this array, so a band
        /// and its pintle plate stay level with each other.
        /// </summary>
        private static readonly float[] Gudgeons = { 0.10f, 0.37f, 0.64f };
        /// <summary>
        /// Shares of the post depth where each row of nails sits.
        /// </summary>
        private static readonly float[] PostNails = { 0.2f, 0.5f, 0.8f };
        private const int StrapNails = 4;

        /// <summary>
        /// The points are the blade outline, in the order the tier record takes them.
        /// </summary>
        public static KwRudderTier Tier { get; } = new KwRudderTier(
            "swamp", "Rudder, Swamp", "ancient bark and iron",
            new[]
            {
                new Vector2(0.05f, 0.7f),
                new Vector2(0.2f, 0.92f),
                new Vector2(1.7f, 0.95f),
                new Vector2(2.25f, 0.55f),
                new Vector2(2.45f, 0.12f),
            })
        {
            Made = "Thick dark bark-wood boards, iron-strapped and nailed in rows.",
            Recipe = new[] { ("ElderBark", 10), ("IronNails", 20) },
            Steering = 1.1f,
            StockRadius = 0.07f,
            BladeHalf = 0.045f,

            Wood = KwLook.DarkWood,
            Fitting = KwLook.Iron,
            Rod = KwLook.Iron,
            Fixed = Straps,
            Blade = Blades,
        };

        /// <summary>An iron gudgeon band at each gudgeon height, with a row of nails
        /// along the post just below it.</summary>
        private static void Straps(KwRudderKit k)
        {
            MeshBuilder iron = k.Fixed(KwLook.Iron);
            // The band's drop scales with the kit's T, so a larger rudder gets proportionally
            // deeper bands.
            float drop = 0.10f * k.T;
            float proud = 0.02f;

            foreach (float t in Gudgeons)
            {
                float z = t * k.Top;
                // The nails sit at the band's mid-height, drop / 2 above z, and stand proud by the
                // band's own thickness so they show on top of it.
                KwRudderShapes.Gudgeon(iron, k, z, drop, proud, 8);
                foreach (float at in PostNails)
                    KwRudderShapes.Studs(iron, at * k.Fit.PostDepth, z + drop / 2,
                        k.Fit.PostHalf + proud, 0.016f * k.T);
            }
        }

        /// <summary>The stock, four boards between the foot and the tip, an iron pintle
        /// plate at each gudgeon, and the head.</summary>
        private static void Blades(KwRudderKit k)
        {
            MeshBuilder wood = k.Blade(KwLook.DarkWood);
            MeshBuilder iron = k.Blade(KwLook.Iron);

            KwRudderShapes.Stock(wood, k, 0.2f * k.S, 8);

            // Equal boards from Foot to Tip: with Foot 0.2 and Tip 2.2 each board is 0.5 high.
            float step = (k.Tip - k.Foot) / Boards;
            for (int i = 0; i < Boards; i++)
                KwRudderShapes.Board(wood, k, k.Foot + i * step, k.Foot + (i + 1) * step, k.Fore, k.Half);

            foreach (float t in Gudgeons)
                Pintle(iron, k, k.OnBlade(t) - 0.012f);

            Head(wood, iron, k);
        }

        /// <summary>
        /// Iron plates on both sides of the blade below <paramref name="z1"/>, a collar
        /// round them, and four studs spread along the plates.
        /// </summary>
        private static void Pintle(MeshBuilder iron, KwRudderKit k, float z1)
        {
            float h = 0.07f * k.BT, z0 = z1 - h, mid = (z0 + z1) / 2, cheek = 0.01f;
            // The studs run from a to 0.04 B past b in three equal steps, which makes four posts
            // with the last one nearest the aft edge.
            float a = -0.12f * k.B, b = -0.72f * k.AftAt(mid), step = (b + 0.04f * k.B - a) / 3;
            const int posts = 4;

            KwRudderShapes.Plates(iron, k.Fore, b, z0, z1, k.Half, cheek);
            KwRudderShapes.Collar(iron, k, z0, z1 - z0, 0.012f, 8);

            for (int i = 0; i < posts; i++)
                KwRudderShapes.Studs(iron, a + i * step, mid, k.Half + cheek, 0.014f * k.BT);
        }

        /// <summary>
        /// The tiller head: a wooden block ringed in iron near both its ends, then the
        /// yoke, or where there is none a tiller beam with an iron cap and a grip.
        /// </summary>
        private static void Head(MeshBuilder wood, MeshBuilder iron, KwRudderKit k)
        {
            float s = k.T, foot = k.HeadBase, r = 0.09f * s, outer = r + 0.008f, hub = 0.16f * s;

            Solid.Box(wood, new Vector3(-r, -r, foot), new Vector3(r, r, foot + hub));

            // One band near the bottom of the block and one ending 0.01 s below its top.
            foreach (float at in new[] { 0.01f * s, hub - 0.04f * s })
                Solid.Box(iron, new Vector3(-outer, -outer, foot + at),
                    new Vector3(outer, outer, foot + at + 0.03f * s));

            // Where a yoke was built, the tiller beam, cap and grip are skipped.
            if (KwRudderLinkShapes.Yoked(wood, iron, k, 0.036f * s, 4)) return;

            // No yoke: the tiller beam, its iron cap, and the grip.
            Vector3 a = new Vector3(r, 0, foot + 0.08f * s);
            Vector3 to = k.TillerTo(new Vector3(1.05f * k.S, 0, foot + 0.12f * s));
            KwRudderShapes.Beam(wood, a, to, 0.036f * s, 0.026f * s);

            Vector3 u = (to - a).normalized;
            // The cap covers the last 0.08 s of the beam and runs 0.005 past its end so the wood's
            // end face stays hidden.
            Vector3 tip = to - u * 0.08f * s;
            KwRudderShapes.Beam(iron, tip, to + u * 0.005f, 0.031f * s, 0.031f * s);

            KwRudderLinkShapes.Grip(wood, iron, k, to);
        }
    }
}
