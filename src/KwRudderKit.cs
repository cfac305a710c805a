using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Rudder geometry and the meshes of its fixed post, blade and helm, one
    /// builder per look.
    /// </summary>
    public sealed class KwRudderKit
    {
        readonly MeshBuilder only;
        readonly Dictionary<KwLook, MeshBuilder> post = new Dictionary<KwLook, MeshBuilder>();
        readonly Dictionary<KwLook, MeshBuilder> blade = new Dictionary<KwLook, MeshBuilder>();
        readonly Dictionary<KwLook, MeshBuilder> helm = new Dictionary<KwLook, MeshBuilder>();

        /// only, when given, takes every part; lay defaults to the plain fitting.
        public KwRudderKit(KwRudderTier tier, KwRudderFit fit, MeshBuilder only = null, KwRudderLay? lay = null)
        {
            Tier = tier; Fit = fit;
            Lay = lay ?? KwRudderLay.Plain;
            // Only a geared lay caps the span by the gear train's ceiling; every other lay leaves
            // it unbounded.
            Span = Lay.Geared ? tier.Span(fit, KwGearTrain.Ceiling(Lay)) : tier.Span(fit, float.MaxValue);
            this.only = only;
        }

        public KwRudderTier Tier { get; }
        public KwRudderFit Fit { get; }
        public KwRudderLay Lay { get; }

        /// The post top the yoke stands on: the fit's height plus the lay's
        /// lift, at least 0.02 when geared.
        public float HeadBase => Top + (Lay.Geared ? Mathf.Max(Lay.Lift, 0.02f) : Lay.Lift);
        public float YokeZ => HeadBase + 0.07f * T;

        /// The tiller's own fitting: unchanged unless the lay is a tiller, whose
        /// grip is then measured from the pivot.
        public UnityEngine.Vector3 TillerTo(UnityEngine.Vector3 own)
        {
            return Lay.Kind != KwRudderHelm.Tiller ? own : Lay.Grip - Pivot;
        }

        public KwRudderSpan Span { get; }
        public float S => Fit.Scale;
        public float T => Fit.Thick;
        public float Top => Fit.Height;
        public float B => Span.Chord;
        public float BT => Span.Thick;
        public float Stock => Tier.Stock(Fit);
        public float Half => Tier.BladeHalf * BT;
        public float Fore => -0.3f * Stock;
        public UnityEngine.Vector3 Pivot => Tier.Pivot(Fit);
        public float Foot => Span.Foot;
        public float Tip => Span.Tip;

        /// The stock's foot: the blade's foot, or zero where that is higher.
        public float StockFoot => Mathf.Min(0f, Foot);
        public float AftAt(float z) => Span.AftAt(z);

        /// <summary>
        /// Share is a fraction of the standard fit's height, so the same share lands at the same
        /// place whatever this fit's height.
        /// </summary>
        public float OnBlade(float share) => Span.Z(share * KwRudderFit.Standard.Height);

        /// The highest blade height, from the tip down, where the blade is at
        /// least d aft; the foot where none is.
        public float Reach(float d)
        {
            // Steps down by 2% of the chord; a blade whose tip is at or below its foot answers the
            // foot at once.
            for (float z = Tip; z > Foot; z -= 0.02f * B)
                if (AftAt(z) >= d) return z;
            return Foot;
        }

        /// The fixed post's mesh for this look, the whole piece when tooling.
        public MeshBuilder Fixed(KwLook look) => Part(post, look);

        /// The blade's mesh for this look.
        public MeshBuilder Blade(KwLook look) => Part(blade, look);

        /// The helm's mesh for this look.
        public MeshBuilder Helm(KwLook look) => Part(helm, look);

        private MeshBuilder Part(Dictionary<KwLook, MeshBuilder> parts, KwLook look)
        {
            // With a single builder every part, whatever its look, lands in one mesh.
            if (only != null) return only;
            // Builders are made on first use, so only looks actually drawn get a submesh.
            if (!parts.TryGetValue(look, out MeshBuilder b)) parts[look] = b = new MeshBuilder(Vector3.zero);
            return b;
        }

        /// One submesh and one material per look.
        public (Mesh mesh, Material[] materials) Combined(bool onBlade, string name)
        {
            return Combined(onBlade ? blade : post, name);
        }

        public (Mesh mesh, Material[] materials) CombinedHelm(string name)
        {
            return Combined(helm, name);
        }

        /// <summary>
        /// The new child takes the parent's layer, so it renders and collides like its parent.
        /// </summary>
        public static Transform Part(Transform parent, string name,
            Dictionary<KwLook, MeshBuilder> parts, string mesh)
        {
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            (Mesh m, Material[] mats) = Combined(parts, mesh);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            go.AddComponent<KwMeshOwner>();
            return go.transform;
        }

        private static (Mesh, Material[]) Combined(Dictionary<KwLook, MeshBuilder> parts, string name)
        {
            var instances = new List<CombineInstance>();
            var mats = new List<Material>();
            int verts = 0;
            foreach (var kv in parts)
            {
                Material m = KwTierMaterials.Of(kv.Key);
                // A look with no material is left out, so meshes and materials stay paired one to
                // one.
                if (m == null) continue;
                Mesh part = Made(kv.Key, kv.Value, name);
                verts += part.vertexCount;
                instances.Add(new CombineInstance { mesh = part });
                mats.Add(m);
            }
            var mesh = new Mesh
            {
                name = name,
                indexFormat = verts > 65000
                    ? UnityEngine.Rendering.IndexFormat.UInt32
                    : UnityEngine.Rendering.IndexFormat.UInt16,
            };
            // mergeSubMeshes false keeps one submesh per look, matching the material list;
            // useMatrices false keeps each part where its builder placed it.
            mesh.CombineMeshes(instances.ToArray(), false, false);
            mesh.RecalculateBounds();
            // The per-look meshes were only inputs to the combine and are dropped once copied.
            foreach (var i in instances) Object.Destroy(i.mesh);
            return (mesh, mats.ToArray());
        }

        private static Mesh Made(KwLook look, MeshBuilder builder, string name)
        {
            Mesh m = builder.ToMesh(name);
            KwRudderWindows.Fit(m, look);
            return m;
        }
    }

    /// The helm fitting chosen for a rudder, saved as text in the ZDO.
    public readonly struct KwRudderLay
    {
        public const string Key = "kw_rudder_lay";
        private const string Tag = "lay";

        public const float GripHeight = 1f;
        public const float Hand = 0.88f;
        public const float Handle = 0.6f;
        public const float Side = 0.3f;

        public KwRudderLay(KwRudderHelm kind, float lift, float reach, float deck, float half)
        {
            Kind = kind; Lift = lift; Reach = reach; Deck = deck; Half = half;
        }

        public KwRudderHelm Kind { get; }

        /// How far the bar's pivot riser stands above the top of the stock.
        public float Lift { get; }

        /// The helm's aft station and its standing deck.
        public float Reach { get; }
        public float Deck { get; }

        /// The yoke's half span from its centreline.
        public float Half { get; }

        public bool Steered => Kind == KwRudderHelm.Tiller || Kind == KwRudderHelm.Lines;
        public bool Yoked => Kind == KwRudderHelm.Lines || Kind == KwRudderHelm.Yoke;
        public bool Geared => Kind == KwRudderHelm.Gear;

        /// The helm's pivot, a grip height over the deck at the station.
        public Vector3 Pivot => new Vector3(Reach, 0f, Deck + GripHeight);

        /// Where the hand comes to rest: a handle forward of the pivot for
        /// lines, the pivot's place otherwise.
        public Vector3 Grip => Kind == KwRudderHelm.Lines ? Pivot + new Vector3(Handle, 0f, 0f) : new Vector3(Reach, 0f, Deck + GripHeight);

        /// Feet on the standing deck, one Side from the grip's line.
        public Vector3 Feet => new Vector3(Grip.x, Side, Deck);

        public bool Same(KwRudderLay other)
        {
            // Compares the saved text, so lays equal to three decimals count as the same.
            return ToString() == other.ToString();
        }

        public override string ToString()
        {
            // Text as "lay|kind|lift|reach|deck|half"; a Lines lay of lift 0.15 and half 0.42 at
            // 1.4 on deck 2 reads "lay|2|0.15|1.4|2|0.42" if Lines is 2.
            return string.Join("|", new[] { Tag,
                ((int)Kind).ToString(System.Globalization.CultureInfo.InvariantCulture),
                F(Lift), F(Reach), F(Deck), F(Half) });
        }

        private static string F(float value) =>
            value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        /// Rejects malformed text; clamps the lift and the half span.
        public static bool TryParse(string text, out KwRudderLay lay)
        {
            // Any failure leaves the plain fitting in lay.
            lay = Plain;
            string[] part = (text ?? "").Split('|');
            if (part.Length != 6 || part[0] != Tag) return false;
            if (!int.TryParse(part[1], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int kind) || kind < 0 || kind > 4) return false;
            if (!Num(part[2], out float lift) || !Num(part[3], out float reach)
                || !Num(part[4], out float deck) || !Num(part[5], out float half)) return false;
            // Kind 4 may carry a lift down to -12; every other kind is held between 0 and 3.
            lay = new KwRudderLay((KwRudderHelm)kind, Mathf.Clamp(lift, kind == 4 ? -12f : 0f, 3f), reach,
                deck, Mathf.Clamp(half, 0f, 1.5f));
            return true;
        }

        public static KwRudderLay? Of(ZDO zdo)
        {
            return zdo != null && TryParse(zdo.GetString(KeyHash), out KwRudderLay lay) ? lay : (KwRudderLay?)null;
        }

        /// The fitting chosen before placement, as the blueprint's saved reference
        /// carries it; a file without a fitting answers none.
        public static KwRudderLay? Of(KwBpPiece piece)
        {
            return TryParse(KwBpData.Text(piece.Data, KeyHash), out KwRudderLay lay) ? lay : (KwRudderLay?)null;
        }

        public void Save(ZDO zdo)
        {
            string text = ToString();
            // Writes only on change, so an unchanged lay does not touch the ZDO.
            if (zdo.GetString(KeyHash) != text) zdo.Set(KeyHash, text);
        }

        private static bool Num(string text, out float value)
        {
            return float.TryParse(text, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        static readonly int KeyHash = StringExtensionMethods.GetStableHashCode(Key);
        public static readonly KwRudderLay Plain = new KwRudderLay(KwRudderHelm.None, 0.02f, 0f, 0f, 0f);
    }

    /// <summary>
    /// Searches the hull behind a rudder for the cheapest clear helm fitting:
    /// tillers first, then line-steered helms, a yoke where the post is capped
    /// and nothing else fits, and the plain fitting otherwise.
    /// </summary>
    public static class KwRudderLayFind
    {
        private const float Step = 0.15f;
        private const float Ahead = 4.5f;
        private const float Level = 0.3f;
        private const float LongestLift = 1.2f;

        public const float Steep = 1.2f;

        private static readonly float[] Lifts = { 0.02f, 0.15f, 0.3f, 0.45f };

        /// Stations aft of the start tried for a line-steered helm.
        private static readonly float[] Stations = { 0.1f, 0.4f, 0.7f, 1f, 1.4f, 1.9f, 2.5f };

        public static KwRudderLay Find(Transform rudder, KwRudderTier tier, KwRudderFit fit)
        {
            return Find(new KwRudderSweep(rudder), tier, fit);
        }

        public static KwRudderLay Find(IKwRudderStern sweep, KwRudderTier tier, KwRudderFit fit)
        {
            var tests = new KwRudderLayTests(sweep, tier, fit);
            // A capped post means a yoke can sit on it; otherwise only a tiller can.
            bool capped = sweep.Capped(new Vector3(fit.PostDepth / 2f, 0f, fit.Height));
            float? start = Start(sweep, fit);
            // With no level deck aft there is nowhere for a helm to stand.
            if (start == null) return capped ? Yoke(tests, fit) : KwRudderLay.Plain;
            var best = new Best();

            if (!capped) Tillers(sweep, tests, fit, start.Value, best);
            // Line-steered helms are tried only when no tiller came out fully clear.
            if (best.Score > 0f) Lines(sweep, tests, fit, start.Value, best);
            return best.Lay ?? (capped ? Yoke(tests, fit) : KwRudderLay.Plain);
        }

        /// The first station aft of the post whose deck is level across.
        private static float? Start(IKwRudderStern sweep, KwRudderFit fit)
        {
            // Starts a quarter clear of the post and looks up to Ahead beyond it.
            for (float x = fit.PostDepth + 0.25f; x <= fit.PostDepth + Ahead; x += Step)
            {
                float? deck = sweep.DeckAt(x, 0f, fit.Height);
                if (deck != null && Near(sweep.DeckAt(x, Level, fit.Height), deck) && Near(sweep.DeckAt(x, -0.3f, fit.Height), deck))
                    return x;
            }
            return null;
        }

        private static void Tillers(IKwRudderStern sweep, KwRudderLayTests tests,
            KwRudderFit fit, float start, Best best)
        {
            for (int i = 0; i < 4 && best.Score > 0f; i++)
            {
                // No tiller stands nearer than 0.6 aft of the post; each next try is 0.3 further
                // aft.
                float x = Mathf.Max(start, fit.PostDepth + 0.6f) + Level * i;
                float? deck = Deck(sweep, fit, x, x);
                // The riser that brings the grip to hand height at the station; lifts below 0.02
                // or above LongestLift are skipped.
                float lift = deck == null ? -1f : deck.Value + 1f - 0.1f * fit.Thick - fit.Height;
                if (lift < 0.02f || lift > LongestLift) continue;
                var lay = new KwRudderLay(KwRudderHelm.Tiller, lift, x, deck.Value, 0f);
                best.Offer(lay, tests.Tiller(lay, best.Limit));
            }
        }

        private static void Lines(IKwRudderStern sweep, KwRudderLayTests tests,
            KwRudderFit fit, float start, Best best)
        {
            float halfSpan = Mathf.Max(0.42f, fit.PostHalf + 0.1f);
            foreach (float station in Stations)
            {
                float x = start + station;
                float? deck = Deck(sweep, fit, x, x + 0.6f);
                if (deck == null) continue;
                foreach (float lift in Lifts)
                    foreach (float half in new[] { halfSpan, halfSpan + 0.13f })
                    {
                        var lay = new KwRudderLay(KwRudderHelm.Lines, lift, x, deck.Value, half);
                        float penalty = tests.Slope(lay) > Steep ? 0.5f : 0f;
                        // A steep link costs half a count, so a level fitting with equal blocks
                        // wins; a steep one can never score zero and end the search.
                        if (best.Offer(lay, tests.Lines(lay, best.Limit) + penalty)) return;
                    }
            }
            return;
        }

        private static KwRudderLay Yoke(KwRudderLayTests tests, KwRudderFit fit)
        {
            var best = new Best();
            foreach (float lift in Lifts)
            {
                var lay = new KwRudderLay(KwRudderHelm.Yoke, lift, 0f, 0f, Mathf.Max(0.42f, fit.PostHalf + 0.1f));
                // Lifts go lowest first, so the first clear yoke is the lowest.
                if (best.Offer(lay, tests.Yoke(lay, best.Limit))) break;
            }
            return best.Lay ?? KwRudderLay.Plain;
        }

        /// The deck at x, where it matches the deck to the side at x2.
        private static float? Deck(IKwRudderStern sweep, KwRudderFit fit, float x, float x2)
        {
            float? at = sweep.DeckAt(x, 0f, fit.Height);
            return at != null && Near(sweep.DeckAt(x2, Level, fit.Height), at) ? at : null;
        }

        private static bool Near(float? a, float? b)
        {
            // Missing decks never count as near.
            return a != null && b != null && Mathf.Abs(a.Value - b.Value) < Level;
        }

        /// The candidate the counts smallest, earlier offers winning ties.
        /// Offer cuts the search short the moment one is clear all the way.
        private sealed class Best
        {
            public KwRudderLay? Lay { get; private set; }
            public float Score { get; private set; } = float.MaxValue;

            /// The count to beat, rounded up.
            public int Limit => Score >= int.MaxValue ? int.MaxValue : Mathf.CeilToInt(Score);

            public bool Offer(KwRudderLay lay, float score)
            {
                // Strictly lower only, so an equal later score never displaces an earlier one.
                if (score < Score)
                {
                    Lay = lay;
                    Score = score;
                }
                return Score <= 0f;
            }
        }
    }

    /// <summary>
    /// Counts what stands in the way of a helm fitting's parts, per candidate:
    /// each blocked segment counts one.
    /// </summary>
    public sealed class KwRudderLayTests
    {
        private const float Link = 0.025f;
        private const float DeckBar = 0.04f;

        private const float Man = 0.22f;

        static readonly float[] Angles = { -KwRudder.MaxAngle, 0f, KwRudder.MaxAngle };

        private readonly IKwRudderStern sweep;
        private readonly Vector3 stock;
        private readonly float top, t, radius;

        public KwRudderLayTests(IKwRudderStern sweep, KwRudderTier tier, KwRudderFit fit)
        {
            this.sweep = sweep;
            stock = tier.Pivot(fit);
            top = fit.Height;
            t = fit.Thick;
            radius = tier.Stock(fit);
        }

        /// The head, then the tiller from the yoke to its turned grip and the
        /// man at that grip, at each angle.
        public int Tiller(KwRudderLay lay, int limit)
        {
            int n = Head(lay);
            Vector3 yoke = Yoke(lay);
            Vector3 grip = lay.Grip;
            foreach (float angle in Angles)
            {
                // Stops once the count reaches the best so far, since it can no longer win; the
                // count returned is then only a bound.
                if (n >= limit) break;
                Vector3 g = yoke + Turn(grip - yoke, angle);
                n += Count(sweep.Clear(yoke, g, 0.045f * t)) + Helmsman(g, lay.Deck);
            }
            return n;
        }

        public int Yoke(KwRudderLay lay, int limit)
        {
            int n = Head(lay);
            foreach (float angle in Angles)
                for (int side = -1; side <= 1 && n < limit; side += 2)
                    n += Count(sweep.Clear(Yoke(lay), Yoke(lay) + Arm(lay, angle, side), DeckBar * t));
            return n;
        }

        public int Lines(KwRudderLay lay, int limit)
        {
            // The yoke's own count starts the tally, plus the post the helm stands on.
            int n = Yoke(lay, limit) + Post(lay);
            Vector3 yoke = Yoke(lay);
            Vector3 pivot = lay.Pivot;
            foreach (float angle in Angles)
            {
                for (int side = -1; side <= 1 && n < limit; side += 2)
                {
                    Vector3 arm = Arm(lay, angle, side);
                    n += Count(sweep.Clear(yoke + arm, pivot + arm, Link)) + Count(sweep.Clear(pivot, pivot + arm, DeckBar));
                }
                if (n >= limit) break;
                Vector3 g = pivot + Turn(new Vector3(KwRudderLay.Handle, 0f, 0f), angle);
                n += Count(sweep.Clear(pivot, g, DeckBar)) + Helmsman(g, lay.Deck);
            }
            return n;
        }

        public float Slope(KwRudderLay lay)
        {
            // Rise from pivot to yoke over their distance aft; the distance is held at 0.1 at
            // least so the slope stays finite.
            return (Yoke(lay).z - lay.Pivot.z) / Mathf.Max(lay.Reach - stock.x, 0.1f);
        }

        private int Head(KwRudderLay lay)
        {
            float z = top + lay.Lift;
            float lip = 0.1f * t;
            int n = Count(sweep.Clear(stock + Up(z + lip), stock + Up(z + Mathf.Max(lip, 0.17f * t - lip)), lip));
            // A lift within the stock's radius plus 0.06 needs no riser test.
            return lay.Lift <= radius + 0.06f ? n
                : n + Count(sweep.Clear(stock + Up(top + 0.03f + radius), stock + Up(z + lip), radius));
        }

        private int Post(KwRudderLay lay)
        {
            return Count(sweep.Clear(
                new Vector3(lay.Reach, 0f, lay.Deck + 0.15f),
                new Vector3(lay.Reach, 0f, lay.Deck + KwRudderLay.GripHeight - 0.08f), 0.07f));
        }

        private int Helmsman(Vector3 grip, float deck)
        {
            // The man stands one Side off the grip, tested from 0.5 to 1.6 above the deck.
            Vector3 feet = new Vector3(grip.x, grip.y + KwRudderLay.Side, deck);
            return Count(sweep.Clear(feet + Up(0.5f), feet + Up(1.6f), Man));
        }

        private Vector3 Yoke(KwRudderLay lay) => stock + Up(top + lay.Lift + 0.07f * t);

        private static Vector3 Arm(KwRudderLay lay, float angle, int side)
            => Turn(new Vector3(0f, side * lay.Half, 0f), angle);

        private static Vector3 Up(float z) => new Vector3(0f, 0f, z);

        private static int Count(bool clear) => clear ? 0 : 1;

        /// Turns v about the vertical axis by degrees.
        public static Vector3 Turn(Vector3 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(r);
            float s = Mathf.Sin(r);
            return new Vector3(v.x * c - v.y * s, v.x * s + v.y * c, v.z);
        }
    }
}
