/*
 * Builds a simplified model of a ship in the rudder's frame, so that questions about where things
 * are can be answered relative to the rudder. The constructor sorts each blueprint piece into one
 * of several sets: decks with their hatch holes, hull plank sections, upright columns for masts
 * and ladders, keels, cabins, wheels, and other pieces kept aside. The query methods then walk
 * those sets. Top and TopNear look up deck heights, Inside gives hull width, Blocked tests a
 * segment against the columns, and Solid tests a point against keels and cabins. Every stored pose
 * is relative to the rudder, so callers pass kit points in that same frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public sealed class KwGearShip
    {
        /// <summary>
        /// Radii of the upright columns that Blocked tests against, one for masts and one for
        /// ladders.
        /// </summary>
        private const float MastRadius = 0.35f;
        private const float LadderRadius = 0.45f;

        /// <summary>
        /// Key used to read each piece's span text from its saved data; it is computed once when
        /// the class is first used.
        /// </summary>
        private static readonly int SpanHash = "kw_span".GetStableHashCode();

        private readonly List<KwGearDeck> decks = new List<KwGearDeck>();
        private readonly List<KwGearHull> hulls = new List<KwGearHull>();
        /// <summary>
        /// Upright cylinders: a horizontal centre, a vertical range in kit z, and a radius.
        /// </summary>
        private readonly List<(Vector2 At, float Low, float High, float Radius)> columns =
            new List<(Vector2, float, float, float)>();
        private readonly List<KwGearKeel> keels = new List<KwGearKeel>();
        private readonly List<KwGearCabin> cabins = new List<KwGearCabin>();
        public List<(Vector3 At, Quaternion Turn)> Wheels { get; } =
            new List<(Vector3, Quaternion)>();
        internal List<(KwGearPose Pose, string Prefab, string Data)> Others { get; } =
            new List<(KwGearPose, string, string)>();

        /// <summary>
        /// Hatch outlines are gathered in world space before any piece is placed, because each deck
        /// cuts its holes from all of them. Each piece's world position is then moved to the
        /// rudder's origin and turned by the rudder's inverse rotation. This makes the rudder the
        /// origin of every stored pose.
        /// </summary>
        public KwGearShip(List<KwBpPiece> pieces, KwBpPiece rudder)
        {
            Quaternion back = Back(rudder.Rotation);
            List<(Vector3 Centre, Vector3[] Blade)> holes = Hatches(pieces);
            foreach (KwBpPiece piece in pieces)
            {
                Take(piece, new KwGearPose(back * (piece.Position - rudder.Position), back * piece.Rotation), holes);
            }
        }

        internal List<KwGearCabin> Cabins
        {
            get { return cabins; }
        }

        /// <summary>The inverse of a unit rotation.</summary>
        public static Quaternion Back(Quaternion q)
        {
            // This is the conjugate, which equals the inverse only for unit length; a non-unit
            // quaternion would come back scaled.
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        /// <summary>The height of the deck top at a point nearest <paramref name="near"/>, within a band.</summary>
        public float? Top(float x, float y, float near, float from, float to, float margin = 0f)
        {
            // Among the decks whose top falls inside [from, to], this keeps the one closest to
            // near; on a tie the earlier deck stays. For example, with tops 1.0 and 2.5, near 2
            // and band 0..3, the distances are 1 and 0.5, so the result is 2.5. With no deck in
            // the band, the result is null.
            float? best = null;
            foreach (KwGearDeck deck in decks)
            {
                float? top = deck.Top(x, y, margin);
                if (top == null || top.Value < from || top.Value > to) continue;
                if (best == null || Mathf.Abs(top.Value - near) < Mathf.Abs(best.Value - near)) best = top;
            }
            return best;
        }

        public float? TopNear(float x, float y, float level, float within)
        {
            // Searches a band centred on level, reaching within above and below it, and prefers
            // the top closest to level.
            return Top(x, y, level, level - within, level + within);
        }

        /// <summary>One hull's width there; 0 off the hulls and the widest, so an overlap cannot double it.</summary>
        public float Inside(Vector3 kit)
        {
            float width = 0f;
            // Overlapping hulls are not summed; the widest single hull wins, and a point on no
            // hull gives 0.
            foreach (KwGearHull hull in hulls) width = Mathf.Max(width, hull.Width(kit));
            return width;
        }

        /// <summary>
        /// A segment is blocked when it crosses a column's height range and passes closer than the
        /// column's radius in plan.
        /// </summary>
        public bool Blocked(Vector3 a, Vector3 b)
        {
            float low = Mathf.Min(a.z, b.z);
            float high = Mathf.Max(a.z, b.z);
            foreach ((Vector2 At, float Low, float High, float Radius) in columns)
            {
                // This only checks that the two vertical ranges overlap. The plan distance below
                // is then taken over the whole segment, not only over its part inside that height
                // range.
                if (high < Low || low > High) continue;
                if (Across(At, new Vector2(a.x, a.y), new Vector2(b.x, b.y)) < Radius) return true;
            }
            return false;
        }

        public bool Solid(Vector3 p, float margin)
        {
            foreach (KwGearKeel keel in keels)
            {
                if (keel.Holds(p, margin)) return true;
            }
            return cabins.Exists(delegate (KwGearCabin c) { return c.Holds(p, margin); });
        }

        private static float Across(Vector2 at, Vector2 p, Vector2 q)
        {
            Vector2 span = q - p;
            // This projects the point onto the segment, clamped to its ends. A segment shorter
            // than about 0.001 is treated as the single point p. For example, with p (-1, 0.2), q
            // (1, 0.2) and the point at the origin, t is 0.5, the foot is (0, 0.2), and the
            // distance is 0.2.
            float t = span.sqrMagnitude < 0.000001f ? 0f : Mathf.Clamp01(Vector2.Dot(at - p, span) / span.sqrMagnitude);
            return (p + span * t - at).magnitude;
        }

        /// <summary>
        /// The tests run in order, and the first one that matches returns. A planking piece is
        /// still added to Others and may also become a hull; a wheel is also still tested further
        /// down.
        /// </summary>
        private void Take(KwBpPiece piece, KwGearPose pose, List<(Vector3, Vector3[])> hatches)
        {
            if (KwWheel.Is(piece.Prefab)) Wheels.Add((KwMesh.ToKit(pose.Position), pose.Turn));
            string data = KwBpData.Text(piece.Data, SpanHash) ?? "";
            // Only prefabs with this prefix carry a tool name; any other prefab gets an empty tool
            // and matches only the wheel and anchor tests.
            string tool = piece.Prefab.StartsWith("KW_gen_", System.StringComparison.Ordinal)
                ? piece.Prefab.Substring("KW_gen_".Length)
                : "";
            if (tool == "planking" || KwAnchor.Is(piece.Prefab)) Others.Add((pose, piece.Prefab, data));
            Vector3 at = KwMesh.ToKit(pose.Position);
            float height;
            if (tool == "sail" && Mast(data, out height))
            {
                // A mast rises from the piece's position up to its saved height.
                columns.Add((new Vector2(at.x, at.y), at.z, at.z + height, MastRadius));
                return;
            }
            float run;
            if (tool == "ladder" && KwLadder.TryLength(data, out run))
            {
                // A ladder hangs down its run from the piece's position.
                columns.Add((new Vector2(at.x, at.y), at.z - run, at.z, LadderRadius));
                return;
            }
            KwSpan span;
            if ((tool == "deck" || tool == "planking") && KwSpan.TryParse(data, out span))
            {
                Hull(piece, pose, tool, span, hatches);
                return;
            }
            KwKeelSpec spec;
            if (tool == "keel" && KwKeelSpec.TryParse(data, out spec))
            {
                keels.Add(new KwGearKeel(pose, spec));
                return;
            }
            KwCabinSpec cs;
            // A cabin spec is tried only for tools that KwHouses owns.
            if (KwHouses.Owns(tool) && KwCabinSpec.TryParse(data, out cs))
            {
                cabins.Add(new KwGearCabin(pose, cs));
            }
        }

        private void Hull(KwBpPiece piece, KwGearPose pose, string tool, KwSpan span, List<(Vector3, Vector3[])> hatches)
        {
            if (tool == "planking")
            {
                // Planking becomes a hull section made from its stations, and it gets no deck
                // surface.
                hulls.Add(new KwGearHull(pose, span.Stations()));
                return;
            }
            KwDef def = span.Def(tool);
            // Hatch corners are in world space, so this mapping takes them into the deck piece's
            // own frame using its world pose, not its rudder-relative pose.
            Quaternion back = Back(piece.Rotation);
            List<Rect> holes = KwDeckHoles.Of(
                delegate (Vector3 p) { return back * (p - piece.Position); }, def, hatches);
            decks.Add(new KwGearDeck(pose, def, holes));
        }

        private static bool Mast(string saved, out float height)
        {
            // The saved text must read "mast|height", with the height in invariant culture and
            // greater than zero. Anything else, such as a height of "0" or a missing second part,
            // is not a mast.
            string[] parts = saved.Split('|');
            height = 0f;
            return parts.Length > 1 && parts[0] == "mast"
                && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out height)
                && height > 0f;
        }

        private static List<(Vector3, Vector3[])> Hatches(List<KwBpPiece> pieces)
        {
            List<(Vector3, Vector3[])> holes = new List<(Vector3, Vector3[])>();
            foreach (KwBpPiece piece in pieces)
            {
                Vector2? opening = KwHatch.Opening(piece.Prefab);
                if (opening == null) continue;
                // The opening's x and y are full sizes, centred on the piece. For example, (2, 1)
                // gives corners at ±1 and ±0.5.
                float half = opening.Value.x / 2f;
                float half2 = opening.Value.y / 2f;
                Vector2[] corners = new Vector2[]
                {
                    new Vector2(-half, -half2), new Vector2(half, -half2), new Vector2(half, half2), new Vector2(-half, half2),
                };
                Vector3[] blade = new Vector3[4];
                for (int i = 0; i < 4; i++)
                {
                    // Each corner is built in kit axes, converted to Unity axes, turned by the
                    // hatch's rotation and placed at its world position.
                    blade[i] = piece.Position + piece.Rotation * KwMesh.ToUnity(new Vector3(corners[i].x, corners[i].y, 0f));
                }
                holes.Add((piece.Position, blade));
            }
            return holes;
        }
    }

    public readonly struct KwGearPose
    {
        public KwGearPose(Vector3 position, Quaternion turn)
        {
            Position = position;
            Turn = turn;
        }

        public Vector3 Position { get; }
        public Quaternion Turn { get; }

        /// <summary>
        /// Maps a kit point into this pose's own frame. The point is taken into Unity axes, has the
        /// pose position removed, and is turned back by the inverse rotation. Position is therefore
        /// held in Unity axes while the inputs and outputs are in kit axes.
        /// </summary>
        public Vector3 Local(Vector3 kit)
        {
            return KwMesh.ToKit(KwGearShip.Back(Turn) * (KwMesh.ToUnity(kit) - Position));
        }

        /// <summary>
        /// The inverse of Local: takes a point in this pose's frame out to the frame the pose was
        /// given in.
        /// </summary>
        public Vector3 Out(Vector3 kit)
        {
            return KwMesh.ToKit(Turn * KwMesh.ToUnity(kit) + Position);
        }
    }

    internal sealed class KwGearDeck
    {
        private readonly KwGearPose pose;
        /// <summary>
        /// The deck's surface height as a function of local x.
        /// </summary>
        private readonly System.Func<float, float> z;
        private readonly List<Vector2> edge;
        private readonly List<Rect> holes;

        public KwGearDeck(KwGearPose pose, KwDef def, List<Rect> holes)
        {
            this.pose = pose;
            this.holes = holes;
            z = KwMesh.DeckHeight(def);
            // When the definition supplies no outline, one is derived from its stations and the
            // height function.
            edge = def.Edge ?? KwShapes.DeckEdge(def.Stations, z, KwShapes.InsideWidth);
        }

        /// <summary>The height of this deck's top beneath a kit point, or null if it holds none.</summary>
        public float? Top(float x, float y, float margin)
        {
            Vector3 local = pose.Local(new Vector3(x, y, 0f));
            // Half returns 0 beyond the outline, so any point past the deck's ends fails here,
            // since |y| >= 0.
            if (Mathf.Abs(local.y) >= Half(local.x)) return null;
            foreach (Rect hole in holes)
            {
                // Each hole is grown by margin on every side, so a positive margin keeps tops away
                // from hatch edges.
                if (local.x > hole.xMin - margin && local.x < hole.xMax + margin && local.y > hole.yMin - margin && local.y < hole.yMax + margin)
                    return null;
            }
            // The surface point is mapped back out, so the returned height includes any tilt of
            // the deck.
            return pose.Out(new Vector3(local.x, local.y, z(local.x))).z;
        }

        private float Half(float x)
        {
            for (int i = 0; i + 1 < edge.Count; i++)
            {
                Vector2 p = edge[i];
                Vector2 q = edge[i + 1];
                if (x < Mathf.Min(p.x, q.x) || x > Mathf.Max(p.x, q.x)) continue;
                // This uses the first outline segment whose x range holds x. A vertical segment
                // gives the larger of its two half-widths instead of dividing by a zero length.
                return Mathf.Abs(q.x - p.x) < 0.0001f ? Mathf.Max(p.y, q.y) : Mathf.Lerp(p.y, q.y, (x - p.x) / (q.x - p.x));
            }
            return 0f;
        }
    }

    internal sealed class KwGearHull
    {
        private readonly KwGearPose pose;
        private readonly float[] at;
        private readonly Vector2[][] inside;

        public KwGearHull(KwGearPose pose, List<Station> stations)
        {
            this.pose = pose;
            at = new float[stations.Count];
            inside = new Vector2[stations.Count][];
            for (int i = 0; i < stations.Count; i++)
            {
                at[i] = stations[i].X;
                inside[i] = KwPlanks.Inside(stations[i].Half);
            }
        }

        public float Width(Vector3 kit)
        {
            Vector3 p = pose.Local(kit);
            for (int i = 0; i + 1 < at.Length; i++)
            {
                // This finds the first pair of stations whose x range holds the point. Both inside
                // profiles are sampled at the point's height and blended linearly by t; a point
                // outside every station range gives width 0.
                if (p.x < Mathf.Min(at[i], at[i + 1]) || p.x > Mathf.Max(at[i], at[i + 1])) continue;
                float t = Mathf.Abs(at[i + 1] - at[i]) < 0.0001f ? 0f : (p.x - at[i]) / (at[i + 1] - at[i]);
                return Mathf.Lerp(KwShapes.WidthAt(inside[i], p.z), KwShapes.WidthAt(inside[i + 1], p.z), t);
            }
            return 0f;
        }
    }

    internal sealed class KwGearKeel
    {
        private readonly KwGearPose pose;
        private readonly KwKeelSpec spec;

        public KwGearKeel(KwGearPose pose, KwKeelSpec spec)
        {
            this.pose = pose;
            this.spec = spec;
        }

        /// <summary>Inside this keel kit, a margin allowing for the wall and the planks fixed against it.</summary>
        public bool Holds(Vector3 kit, float margin)
        {
            // The local point is lowered by the body depth before the tests, so the rise and depth
            // bounds below are measured from there.
            Vector3 k = pose.Local(kit) - new Vector3(0f, 0f, spec.Body.Depth);
            if (k.x < -margin || k.x > spec.Length + margin) return false;
            float rise = spec.RiseAt(k.x);
            // The body is a band around the rise line at this x: it reaches from rise minus depth
            // up to rise, and half-width across, each grown by margin.
            if (Mathf.Abs(k.y) <= spec.Body.Half + margin && k.z >= rise - spec.Body.Depth - margin && k.z <= rise + margin) return true;
            return spec.Post && Post(k, margin);
        }

        private bool Post(Vector3 k, float margin)
        {
            float reach = spec.Body.PostDepth / 2f;
            // The post's centre sits half its depth past the keel's end when Flat is set, and half
            // its depth inside it otherwise.
            float x = spec.Length + (spec.Flat ? reach : -reach);
            if (Mathf.Abs(k.x - x) > reach + margin || Mathf.Abs(k.y) > spec.Body.PostHalf + margin) return false;
            // The post reaches from one body depth below the rise up to PostAbove above it.
            return k.z <= spec.RiseAt(x) + spec.PostAbove + margin && k.z >= spec.RiseAt(x) - spec.Body.Depth - margin;
        }
    }

    internal sealed class KwGearCabin
    {
        private readonly KwGearPose pose;
        private readonly KwCabinSpec spec;

        public KwGearCabin(KwGearPose pose, KwCabinSpec spec)
        {
            this.pose = pose;
            this.spec = spec;
        }

        public KwGearPose Pose
        {
            get { return pose; }
        }

        public KwCabinSpec Spec
        {
            get { return spec; }
        }

        /// <summary>Inside this cabin, within its outline's width at that height.</summary>
        public bool Holds(Vector3 kit, float margin)
        {
            Vector3 k = pose.Local(kit);
            // This is a quick box check on length and height before the outline is sampled.
            if (k.x < spec.X0 - margin || k.x > spec.X1 + margin || k.z < spec.Floor - margin || k.z > spec.Top + margin) return false;
            var outline = KwCabinOutline.Up(spec, k.x);
            // Heights above Top are clamped, so the width test uses the outline at the roof for
            // any point within margin above it.
            return Mathf.Abs(k.y) <= KwShapes.InsideWidth(outline.Half, Mathf.Min(k.z, spec.Top)) + margin;
        }
    }
}
