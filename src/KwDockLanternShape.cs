using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The lantern pole's geometry, and the one place its measurements live.
    /// </summary>
    public static class KwDockLanternShape
    {
        /// <summary>Room left between the meeting faces, so the pole does not sit in the plank.</summary>
        public const float Gap = 0.03f;

        /// <summary>How far the upper length leans off the lower one.</summary>
        private const float Crook = 0.035f;

        /// <summary>How far each length reaches into its neighbour, so the pole is seen as one.</summary>
        private const float Overlap = 0.02f;

        /// <summary>How far the pole's plank reaches from the stem's centre line.</summary>
        public static float Half(KwPierKind kind) => kind.Round ? 0.15f : 0.13f;

        /// <summary>
        /// The pole's axis off the stem's: the gap on top of both pieces' outer faces, so
        /// neither one's measurements are the other's problem.
        /// </summary>
        public static float Off(KwPierKind kind) => Half(kind) + Gap;

        /// <summary>
        /// The pole as it sits in the world, <paramref name="length"/> of it reaching down from the
        /// origin, which is where it meets the pile.
        /// </summary>
        public static Mesh Mesh(KwPierKind kind, float length, int seed, string name)
        {
            var mesh = new KwPierMesh();
            Build(mesh, kind, length, seed);
            return mesh.ToMesh(name);
        }

        /// <summary>
        /// Lays the pole into <paramref name="mesh"/>: a crooked, lashed pole of wood, a log of a
        /// round kind, or a squared timber of any other.
        /// </summary>
        public static void Build(KwPierMesh mesh, KwPierKind kind, float length, int seed)
        {
            var uv = KwPierUv.For(kind, seed);
            // The pole runs from Rise above the meeting point to length below it, so its full
            // height is length + Rise. For example, length 3 gives 4.8.
            var top = new Vector3(0f, KwDockLanternSpec.Rise, 0f);
            var foot = new Vector3(0f, -length, 0f);
            var half = Half(kind);

            // This is an identity test: only the very KwPierKinds.Wood instance gets the crooked
            // pole. Any other kind, even an equal-looking one, becomes a log or a timber.
            if (ReferenceEquals(kind, KwPierKinds.Wood))
            {
                // The random is seeded, so the same seed draws the same bends on every build.
                Pole(mesh, uv, new System.Random(seed), top, foot, half);
                return;
            }

            if (kind.Round)
            {
                mesh.Log(foot, top, half, uv, true, true);
                return;
            }

            // A square of side 2·half, for example 0.26 for a non-round kind. Its texture is laid
            // along the full height.
            mesh.Box(new Vector3(-half, -length, -half), new Vector3(half, KwDockLanternSpec.Rise, half), 1, uv,
                uv.Timber(length + KwDockLanternSpec.Rise));
        }

        /// <summary>A pole of three lengths, each a little thicker than the one above, with two lashings near its top.</summary>
        private static void Pole(KwPierMesh mesh, KwPierUv uv, System.Random random, Vector3 top, Vector3 foot, float half)
        {
            // The joints sit 40% and 70% of the way down. The upper bend is drawn before the
            // lower, so swapping these lines reshapes every existing pole of a given seed.
            var upper = Vector3.Lerp(top, foot, 0.4f) + Bend(random);
            var lower = Vector3.Lerp(top, foot, 0.7f) + Bend(random);
            var points = new[] { top, upper, lower, foot };

            for (var i = 0; i < 3; i++)
            {
                var from = points[i];
                var to = points[i + 1];
                var along = (to - from).normalized;
                // Each length runs from half·(1 + 0.04i) to half·(1.04 + 0.04i), so it starts
                // exactly where the one above ended. With half 0.15 the radius goes 0.150 → 0.156
                // → 0.162 → 0.168 at the foot.
                var start = half * (1f + 0.04f * i);
                var end = half * (1.04f + 0.04f * i);
                // Only the inner ends are pushed Overlap past their joint, so the lengths overlap
                // by 0.04 at each joint. The top and the foot stay exact, and the pole stays
                // length + Rise long.
                mesh.Round(i > 0 ? from - along * Overlap : from, i < 2 ? to + along * Overlap : to,
                    start, end, new Func<float, Vector3>(uv.Pole), uv, i == 0, false);
            }

            // Two lashings sit 0.06 and 0.14 below the meeting point.
            foreach (var y in new[] { -0.06f, -0.14f })
            {
                KwPierRope.Tube(mesh, Lashing(half, y), true, uv);
            }
        }

        /// <summary>How far one joint of the pole wanders off the straight line.</summary>
        private static Vector3 Bend(System.Random random)
            => new Vector3(KwPierRough.Draw(random, -Crook, Crook), 0f, -KwPierRough.Draw(random, 0f, Crook));

        /// <summary>One lashing's path: half round the pole, then out to the dock's side.</summary>
        private static List<Vector3> Lashing(float half, float y)
        {
            // The radius is 0.012 outside the top length's own radius, which is unthickened.
            var radius = half + 0.012f;
            var reach = half + Gap + 0.08f;
            var points = new List<Vector3>();
            // Seven points, 30° apart, run from +x round the −z side to −x.
            for (var i = 0; i <= 6; i++)
            {
                var angle = Mathf.PI * i / 6f;
                points.Add(new Vector3(Mathf.Cos(angle) * radius, y, -Mathf.Sin(angle) * radius));
            }
            // The path then crosses to the +z side at reach, 0.14 wide. With half 0.15, reach is
            // 0.26.
            points.Add(new Vector3(-0.07f, y, reach));
            points.Add(new Vector3(0.07f, y, reach));
            return points;
        }
    }

    /// <summary>
    /// Where a lantern pole would stand. <see cref="Origin"/> is its foot; <see cref="Inward"/>
    /// is which way it faces.
    /// </summary>
    public sealed class KwDockLanternSite
    {
        /// <summary>The pole's foot, in the world.</summary>
        public Vector3 Origin { get; set; }

        /// <summary>Which way the pole faces, back towards the dock.</summary>
        public Vector3 Inward { get; set; }

        /// <summary>The outer edge's centre line: the stem and the pile rise from here.</summary>
        public Vector3 Edge { get; set; }

        /// <summary>The dock being lit, or <c>null</c> when there is none.</summary>
        public KwPier Pier { get; set; }

        /// <summary>The kind the pole's stem is cut of.</summary>
        public KwPierKind Kind { get; set; } = KwPierKinds.Wood;

        /// <summary>How long the pole is.</summary>
        public float Length { get; set; }

        /// <summary>Why a site would be refused, or <c>null</c> when one is standing.</summary>
        public string Why { get; set; }

        /// <summary>Whether there is a dock to stand against.</summary>
        public bool OnDock => Pier != null;

        /// <summary>Which way the lantern faces, square on to the dock's plank.</summary>
        public Quaternion Turn => Quaternion.LookRotation(Inward);

        /// <summary>What building would remember of it.</summary>
        public KwDockLanternSpec Spec(int seed) => new KwDockLanternSpec(Length, Kind, seed, OnDock);

        /// <summary>
        /// Standing against the side of the dock, off <paramref name="outward"/> from the edge
        /// beam, where <paramref name="edge"/> is its centre line.
        /// </summary>
        public static KwDockLanternSite At(Vector3 edge, Vector3 outward, KwPierKind kind, KwPier pier)
            => new KwDockLanternSite
            {
                Edge = edge,
                Inward = -outward,
                Kind = kind,
                Pier = pier,
                Origin = edge + outward * KwDockLanternShape.Off(kind),
            };

        /// <summary>A site the lantern will not take, with the reason why.</summary>
        public static KwDockLanternSite Refused(string why) => new KwDockLanternSite { Why = why };
    }

    /// <summary>
    /// What a built lantern remembers of itself, and what it costs.
    /// </summary>
    public sealed class KwDockLanternSpec
    {
        /// <summary>The ZDO key the row is remembered under, beside everything else a dock keeps.</summary>
        public const string Key = "bs_dock_lantern";

        /// <summary>Of pole above the deck.</summary>
        public const float Rise = 1.8f;

        /// <summary>The shortest a pole may be.</summary>
        public const float MinLength = 0.25f;

        /// <summary>The longest a pole may be.</summary>
        public const float MaxLength = 20.30f;

        /// <summary>The first field of a row, naming it a lantern's.</summary>
        private const string Head = "lantern1";

        /// <summary>How a row remembers a lantern standing at a dock.</summary>
        private const string Dock = "dock";

        /// <summary>How a row remembers a free-standing one.</summary>
        private const string Floor = "floor";

        /// <summary>What the lamp is made of, bronze and resin.</summary>
        private static readonly (string Item, int Amount)[] Lamp =
        {
            ("Bronze", 2), ("Resin", 2),
        };

        private const int PerItem = 2;

        private const int LeastItems = 2;

        /// <summary>A lantern of <paramref name="length"/> metres, cut of <paramref name="kind"/>.</summary>
        public KwDockLanternSpec(float length, KwPierKind kind, int seed, bool onDock)
        {
            Length = length;
            Kind = kind;
            Seed = seed;
            OnDock = onDock;
        }

        /// <summary>The pole's length in metres below the deck.</summary>
        public float Length { get; }

        /// <summary>The kind the pole's stem is cut of.</summary>
        public KwPierKind Kind { get; }

        /// <summary>Its texture seed, so two lanterns are not the same pole twice over.</summary>
        public int Seed { get; }

        /// <summary>Whether it stands at a dock.</summary>
        public bool OnDock { get; }

        /// <summary>Enough logs for the height: one for every two metres, and one to cover an odd one out.</summary>
        public int Wood => Mathf.Max(2, Mathf.CeilToInt((Length + Rise) / 2f - 0.001f));

        /// <summary>Everything a lantern costs: the stem's wood and the lamp's items.</summary>
        public List<(string Item, int Amount)> Items()
        {
            // The stem's wood comes first, then the lamp's items. Wood is never below 2: length
            // 2.2 plus Rise 1.8 is 4 m, and 4 / 2 − 0.001 rounds up to 2, while length 2.3 gives
            // 2.049 and so 3. The 0.001 keeps an exact even height from rounding up on float
            // error.
            var items = new List<(string, int)> { (Kind.Item, Wood) };
            items.AddRange(Lamp);
            return items;
        }

        /// <summary>The pole's own cost, by item name, and which of them the game has.</summary>
        public Piece.Requirement[] Requirements(bool recover)
        {
            // An item the game's ObjectDB does not know is left out. With no ObjectDB at all the
            // array is empty, so it may be shorter than Items().
            var requirements = new List<Piece.Requirement>();
            foreach (var stack in Items())
            {
                var item = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(stack.Item)?.GetComponent<ItemDrop>()
                    : null;
                if (item != null)
                {
                    requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = stack.Amount, m_recover = recover });
                }
            }
            return requirements.ToArray();
        }

        /// <summary>The row as a string, for a build receipt.</summary>
        public override string ToString() => string.Join("|",
            Head, Length.ToString("F2", Inv), Kind.Id, Seed.ToString(Inv), OnDock ? Dock : Floor);

        /// <summary>Reads a row back; <c>false</c> on anything that is not a lantern's head.</summary>
        public static bool TryParse(string text, out KwDockLanternSpec spec)
        {
            spec = null;
            // Null reads as empty, which splits to one part and so fails the count check.
            var parts = (text ?? "").Split('|');

            // A 0.01 margin lets through a length that F2 rounded just past MinLength or
            // MaxLength. The NaN test is needed because every comparison with NaN is false. &&
            // binds before ||, so the dock/floor test reads as one clause.
            if (parts.Length != 5 || parts[0] != Head ||
                !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, Inv, out var length) ||
                !int.TryParse(parts[3], System.Globalization.NumberStyles.Integer, Inv, out var seed) ||
                parts[4] != Dock && parts[4] != Floor ||
                float.IsNaN(length) || length < MinLength - 0.01f || length > MaxLength + 0.01f)
            {
                return false;
            }
            // The kind is looked up by the id that ToString wrote into the third field.
            spec = new KwDockLanternSpec(length, KwPierKinds.Of(parts[2]), seed, parts[4] == Dock);
            return true;
        }

        /// <summary>
        /// Both ToString and TryParse use this culture, so a row always has a '.' decimal point,
        /// whatever the machine's locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    }
}
