/*
 * Builds the geometry of a cabin on a hull from a KwCabinSpec: corner posts at open ends, the roof
 * deck, raised side strakes, transoms, a plain frame while the cabin is unbuilt, and area totals.
 * KwCabinShape.Layers is the drawing entry point; it hands mesh builders to the roof, wall and
 * post code. KwCabinRoofs maps a placed Piece back to its spec through a ZDO string, caching the
 * last parse, and turns the kit-space roof outline into world-space edges. Kit space has x along
 * the hull, y across with the Left side positive, and z up; KwMesh converts it to Unity space.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Extrudes a post through a stack of four-corner rings ordered from bottom to top: four side
    /// quads between each adjacent pair of rings, then a cap at each end.
    /// </summary>
    internal static class KwCabinPostMesh
    {
        /// <summary>
        /// Texture scale applied to z along the post for side faces.
        /// </summary>
        private const float Along = 0.5f;
        /// <summary>
        /// Texture scale applied across faces, on side and cap UVs alike.
        /// </summary>
        private const float Across = 2.3333335f;
        /// <summary>
        /// Cap offset: the bottom cap is raised by this amount and the top cap is lowered by it
        /// plus the caller's sink.
        /// </summary>
        public const float Under = 0.005f;

        /// <summary>
        /// Fewer than two rings draw nothing. Each ring is first made anticlockwise so every side
        /// quad and cap winds the same way whatever corner order the caller used.
        /// </summary>
        public static void Draw(MeshBuilder b, List<Vector3[]> rings, float middle, float sink)
        {
            if (rings.Count < 2) return;
            var four = rings.ConvertAll(Anticlockwise);
            for (int r = 0; r + 1 < four.Count; r++)
                for (int k = 0; k < 4; k++) Side(b, four[r], four[r + 1], k, middle);
            Cap(b, four[four.Count - 1], -Under - sink, true, middle);
            Cap(b, four[0], Under, false, middle);
        }

        /// <summary>
        /// Joins corner k and the next corner on the lower ring to the same corners on the upper
        /// ring. The u coordinate follows height. The v coordinate follows y when the edge runs
        /// mostly across (|dy| &gt;= |dx|), otherwise x relative to middle. For example, an edge
        /// from (0,0) to (0,0.24) maps v from y.
        /// </summary>
        private static void Side(MeshBuilder b, Vector3[] low, Vector3[] high, int k, float middle)
        {
            int next = (k + 1) % 4;
            var quad = new List<Vector3> { low[k], low[next], high[next], high[k] };
            var edge = low[next] - low[k];
            bool across = Mathf.Abs(edge.y) >= Mathf.Abs(edge.x);
            b.Polygon(quad, quad.ConvertAll(p =>
                new Vector2(p.z * Along, (across ? p.y : p.x - middle) * Across)));
        }

        /// <summary>
        /// Reverses the corner order (3-k) for the bottom cap so it faces the other way from the
        /// top cap. UVs are planar in x relative to middle and in y.
        /// </summary>
        private static void Cap(MeshBuilder b, Vector3[] ring, float lift, bool up, float middle)
        {
            var quad = new List<Vector3>();
            for (int k = 0; k < 4; k++) quad.Add(ring[up ? k : 3 - k] + new Vector3(0f, 0f, lift));
            b.Polygon(quad, quad.ConvertAll(p => new Vector2(p.x - middle, p.y) * Across));
        }

        /// <summary>
        /// Shoelace sum over the four corners, giving twice the signed area in the xy plane. A
        /// square (0,0),(1,0),(1,1),(0,1) sums to 2 and is kept. A negative sum reverses the ring.
        /// A zero-area ring is kept as given.
        /// </summary>
        private static Vector3[] Anticlockwise(Vector3[] ring)
        {
            float area = 0f;
            for (int k = 0; k < 4; k++)
            {
                var p = ring[k];
                var q = ring[(k + 1) % 4];
                area += p.x * q.y - q.x * p.y;
            }
            return area >= 0f ? ring : new[] { ring[3], ring[2], ring[1], ring[0] };
        }
    }

    /// <summary>
    /// Places square posts at the two corners of each open cabin end. Heights follow the hull's
    /// inner planking, so a post against the hull hugs its curve.
    /// </summary>
    public static class KwCabinPosts
    {
        /// <summary>
        /// Nominal post width; fore posts get a small extra width through Nudge.
        /// </summary>
        public const float Size = 0.24f;
        /// <summary>
        /// Added to the hull's inside width so a post sits just off the planks.
        /// </summary>
        private const float Seat = 0.005f;
        /// <summary>
        /// How far an ear reaches back from the end station toward the cabin.
        /// </summary>
        private const float Into = 0.01f;
        /// <summary>
        /// How far an ear sticks out past the hull rim.
        /// </summary>
        private const float Proud = 0.01f;

        /// <summary>
        /// For each post, the centroid of every ring, from foot to top.
        /// </summary>
        public static List<List<Vector3>> Of(KwCabinSpec spec)
        {
            return Corners(spec).ConvertAll(c => Rings(spec, c).ConvertAll<Vector3>(Middle));
        }

        public static int Count(KwCabinSpec spec) => Corners(spec).Count;

        /// <summary>
        /// Draws each post and, for posts against the hull, an ear. The ear's top cap sinks 0.002
        /// further than the post's, so the two caps do not coincide.
        /// </summary>
        public static void Draw(MeshBuilder b, KwCabinSpec spec)
        {
            foreach (var c in Corners(spec))
            {
                KwCabinPostMesh.Draw(b, Rings(spec, c), c.X, Nudge(c.End));
                var ear = Ear(spec, c);
                if (ear != null) KwCabinPostMesh.Draw(b, ear, c.X, Nudge(c.End) + 0.002f);
            }
        }

        /// <summary>
        /// Yields no corners for an unbuilt cabin. Otherwise each end not closed by KwCabinOutline
        /// adds a Left corner (sign 1) and a Right corner (sign -1), 0.03 inside the end x. The aft
        /// end comes first.
        /// </summary>
        private static List<Corner> Corners(KwCabinSpec spec)
        {
            var corners = new List<Corner>();
            foreach (bool front in new[] { false, true })
            {
                if (spec.Unbuilt != null || KwCabinOutline.Closed(spec, front ? spec.Front : spec.Back)) continue;
                float x = front ? spec.X1 - 0.03f : spec.X0 + 0.03f;
                float end = front ? 1f : -1f;
                corners.Add(new Corner(x, end, spec.Left, 1f));
                corners.Add(new Corner(x, end, spec.Right, -1f));
            }
            return corners;
        }

        /// <summary>
        /// With Floor 0.5 and Ref 0.45 the foot is the floor itself. With Floor 0.45 and Ref 0.45
        /// it drops to 0.40.
        /// </summary>
        public static float Foot(KwCabinSpec spec)
        {
            return spec.Floor > spec.Ref + 0.01f ? spec.Floor : spec.Floor - 0.05f;
        }

        /// <summary>
        /// A side set in from the hull gives a plain square post with rings only at foot and Top. A
        /// side at the hull gives rings at every hull plank height, with the outer face taken from
        /// the hull's inside width. Below the raised height the outer face follows the hull at the
        /// outer x; from there up it follows the hull at the end station. In both cases the inner
        /// face is clamped to the cabin midline so the post never crosses it.
        /// </summary>
        private static List<Vector3[]> Rings(KwCabinSpec spec, Corner c)
        {
            float foot = Foot(spec);
            float wide = Wide(c.End);
            if (!c.Side.AtHull)
            {
                float y = KwCabinOutline.Reach(spec, c.Side, c.X, spec.Ref) - 0.03f;
                float h = wide / 2f;
                return new List<float> { foot, spec.Top }.ConvertAll(z =>
                {
                    float inner = Mathf.Max(y - h, Middle(spec, c, z));
                    return Ring(c.Sign, z, c.X - h, inner, y + h, c.X + h, inner, y + h);
                });
            }
            float outer = c.X + c.End * wide / 2f;
            float inside = c.X - c.End * wide / 2f;
            float end = End(spec, c);
            float raised = Raised(spec, end);
            return Heights(spec, new[] { outer, end, inside }, foot, raised).ConvertAll(z =>
            {
                float outA = Inside(spec, z < raised - 0.001f ? outer : end, z);
                float outB = Inside(spec, inside, z);
                float mid = Middle(spec, c, z);
                return Ring(c.Sign, z, outer, Mathf.Max(outA - wide, mid), outA, inside, Mathf.Max(outB - wide, mid), outB);
            });
        }

        /// <summary>
        /// The midline's y, signed toward this corner's side. With a Left reach of 1.0 and a Right
        /// reach of 0.6, it gives 0.2 for the Left corner and -0.2 for the Right. Ring multiplies
        /// by the sign again, so both sides clamp at world y 0.2.
        /// </summary>
        private static float Middle(KwCabinSpec spec, Corner c, float z)
        {
            return c.Sign * (KwCabinOutline.Reach(spec, spec.Left, c.X, z) - KwCabinOutline.Reach(spec, spec.Right, c.X, z)) / 2f;
        }

        /// <summary>
        /// The ear spans from the post's outer x to just inside the end station, and outward past
        /// the hull rim at the end. It uses only heights from the raised rim to Top. It is null for
        /// sides away from the hull, or when Top is less than 0.02 above the rim.
        /// </summary>
        private static List<Vector3[]> Ear(KwCabinSpec spec, Corner c)
        {
            float end = End(spec, c);
            float raised = Raised(spec, end);
            if (!c.Side.AtHull || spec.Top - raised < 0.02f) return null;
            var hull = KwCabinOutline.HullAt(spec, end);
            float outer = c.X + c.End * Wide(c.End) / 2f;
            float into = end - c.End * Into;
            float far = hull[hull.Length - 1].x + 0.025f + Proud + Nudge(c.End);
            return Heights(spec, new[] { end }, raised, raised).ConvertAll(z =>
            {
                float inner = Inside(spec, end, z);
                return Ring(c.Sign, z, outer, inner, far, into, inner, far);
            });
        }

        private static float End(KwCabinSpec spec, Corner c) => c.End > 0f ? spec.X1 : spec.X0;

        /// <summary>
        /// Rim height of the hull at x, never lower than Foot.
        /// </summary>
        private static float Raised(KwCabinSpec spec, float x)
        {
            var hull = KwCabinOutline.HullAt(spec, x);
            return Mathf.Max(hull[hull.Length - 1].y, Foot(spec));
        }

        /// <summary>
        /// Foot and Top are always present. The raised height and any hull plank heights are added
        /// only if they lie more than 0.01 inside that range. After sorting, a height within 0.01
        /// of the last kept one is dropped. For example, foot 0.4, top 1.2 and plank heights 0.405,
        /// 0.8, 0.805 give 0.4, 0.8, 1.2.
        /// </summary>
        private static List<float> Heights(KwCabinSpec spec, float[] xs, float foot, float raised)
        {
            var all = new List<float> { foot, spec.Top };
            if (raised > foot + 0.01f && raised < spec.Top - 0.01f) all.Add(raised);
            foreach (float x in xs)
                foreach (var p in KwPlanks.Inside(KwCabinOutline.HullAt(spec, x)))
                    if (p.y > foot + 0.01f && p.y < spec.Top - 0.01f) all.Add(p.y);
            all.Sort();
            var heights = new List<float>();
            foreach (float z in all)
                if (heights.Count == 0 || z - heights[heights.Count - 1] > 0.01f) heights.Add(z);
            return heights;
        }

        /// <summary>
        /// Hull inside width at height z for the station at x, plus Seat.
        /// </summary>
        private static float Inside(KwCabinSpec spec, float x, float z)
        {
            return KwShapes.WidthAt(KwPlanks.Inside(KwCabinOutline.HullAt(spec, x)), z) + Seat;
        }

        /// <summary>
        /// Fore posts (end &gt; 0) get 0.002; aft posts get none.
        /// </summary>
        private static float Nudge(float end) => end > 0f ? 0.002f : 0f;

        /// <summary>
        /// Width is 0.24 aft and 0.244 fore.
        /// </summary>
        private static float Wide(float end) => Size + 2f * Nudge(end);

        /// <summary>
        /// Corners run outer a, outer b, inner b, inner a, with every y multiplied by the side
        /// sign.
        /// </summary>
        private static Vector3[] Ring(float sign, float z, float xa, float inA, float outA, float xb, float inB, float outB)
        {
            return new[]
            {
                new Vector3(xa, sign * outA, z), new Vector3(xb, sign * outB, z),
                new Vector3(xb, sign * inB, z), new Vector3(xa, sign * inA, z)
            };
        }

        private static Vector3 Middle(Vector3[] ring) => (ring[0] + ring[1] + ring[2] + ring[3]) / 4f;

        /// <summary>
        /// X is the post's station. End is -1 aft or +1 fore. Sign is +1 for the Left side and -1
        /// for the Right.
        /// </summary>
        private readonly struct Corner
        {
            public Corner(float x, float end, KwCabinSide side, float sign)
            { X = x; End = end; Side = side; Sign = sign; }
            public float X { get; }
            public float End { get; }
            public KwCabinSide Side { get; }
            public float Sign { get; }
        }
    }

    public static class KwCabinRoof
    {
        /// <summary>
        /// Roof entries are (x, left reach, right reach), with the right reach stored positive.
        /// Fewer than two entries draw no roof. Boards are laid flat at Top from the first x to the
        /// last; edges, a hard cap polygon and a slab share the same outline and UV mapping.
        /// </summary>
        public static void Draw(KwHouseLayers layers, KwCabinSpec spec, KwBiomeTier tier)
        {
            var roof = KwCabinOutline.Roof(spec);
            if (roof.Count < 2) return;
            float top = spec.Top;
            float x0 = roof[0].Item1;
            System.Func<Vector3, Vector2> uv = p => KwUv.Deck(p, x0);
            var outline = Outline(roof, top);
            KwDeckBoards.Lay(layers.Deck, Pieces(roof), x0, roof[roof.Count - 1].Item1, _ => top,
                KwDeckLayout.Of(tier), Seed(spec));
            KwPlanks.DeckEdges(layers.Deck, outline, uv);
            layers.Hard.Polygon(outline, outline.ConvertAll(p => uv(p)));
            KwPlanks.DeckSlab(layers.Hard, outline, uv);
        }

        /// <summary>
        /// Runs forward along the left reaches, then back along the negated right reaches. A
        /// station whose two reaches sum to about zero would repeat the left point, so its return
        /// point is skipped.
        /// </summary>
        public static List<Vector3> Outline(List<(float, float, float)> edge, float z)
        {
            var outline = edge.ConvertAll(e => new Vector3(e.Item1, e.Item2, z));
            for (int k = edge.Count - 1; k >= 0; k--)
                if (edge[k].Item2 + edge[k].Item3 > 0.0001f)
                    outline.Add(new Vector3(edge[k].Item1, -edge[k].Item3, z));
            return outline;
        }

        /// <summary>
        /// One piece per station step of positive length, each holding the (-right, left) span at
        /// both ends. Steps of zero length are dropped.
        /// </summary>
        public static List<(float, float, Vector2, Vector2)> Pieces(List<(float, float, float)> edge)
        {
            var pieces = new List<(float, float, Vector2, Vector2)>();
            for (int k = 0; k + 1 < edge.Count; k++)
            {
                var a = edge[k];
                var b = edge[k + 1];
                if (b.Item1 - a.Item1 > 0.0001f)
                    pieces.Add((a.Item1, b.Item1, new Vector2(-a.Item3, a.Item2), new Vector2(-b.Item3, b.Item2)));
            }
            return pieces;
        }

        /// <summary>
        /// Feeds the inside stations, extended up to Top, and the spec's seed into
        /// KwDeckBoards.Seed, so the same spec gives the same board seed.
        /// </summary>
        private static int Seed(KwCabinSpec spec)
        {
            var stations = KwCabinOutline.Inside(spec).ConvertAll(s => KwCabinOutline.Extend(s, spec.Top));
            return KwDeckBoards.Seed(new KwDef("KW_gen_cabin_roof", "Cabin roof", "deck")
            {
                Stations = stations,
                DeckZ = spec.Top,
                Seed = spec.Seed
            });
        }

        /// <summary>
        /// Trapezoid rule over the full roof width (left plus right reach). For example, a width of
        /// 1 at x=0 and 1.5 at x=2 gives (1+1.5)/2*2 = 2.5.
        /// </summary>
        public static float Area(KwCabinSpec spec)
        {
            var roof = KwCabinOutline.Roof(spec);
            float area = 0f;
            for (int k = 0; k + 1 < roof.Count; k++)
                area += (roof[k].Item2 + roof[k].Item3 + roof[k + 1].Item2 + roof[k + 1].Item3) / 2f
                        * (roof[k + 1].Item1 - roof[k].Item1);
            return area;
        }
    }

    /// <summary>
    /// A world-space roof edge with a horizontal unit normal pointing away from the roof, and its
    /// face label.
    /// </summary>
    public readonly struct KwRoofEdge
    {
        public KwRoofEdge(Vector3 a, Vector3 b, Vector3 outward, string side)
        { A = a; B = b; Outward = outward; Side = side; }
        public Vector3 A { get; }
        public Vector3 B { get; }
        public Vector3 Outward { get; }
        public string Side { get; }
    }

    public static class KwCabinRoofs
    {
        /// <summary>
        /// Vertical tolerance for a point to count as lying on the roof.
        /// </summary>
        private const float OnTop = 0.04f;

        /// <summary>
        /// Cache of the last ZDO text and its parsed spec, shared by every piece. It is compared by
        /// reference, so a different string instance forces a new parse.
        /// </summary>
        private static string lastText;
        private static KwCabinSpec last;

        /// <summary>
        /// Yields false, top 0 and no edges when the piece has no spec. KitEdges runs
        /// anticlockwise, so (-u.y, u.x), the left-hand normal of each edge, points outward. Its
        /// world y is then zeroed before normalizing, so the normal is horizontal.
        /// </summary>
        public static bool Roof(Piece piece, out float top, out List<KwRoofEdge> edges)
        {
            top = 0f;
            edges = new List<KwRoofEdge>();
            if (!Spec(piece, out var spec)) return false;
            var world = piece.transform;
            top = world.TransformPoint(KwMesh.ToUnity(new Vector3(0f, 0f, spec.Top))).y;
            foreach (var edge in KitEdges(spec))
            {
                var u = edge.Item2 - edge.Item1;
                var outward = new Vector3(-u.y, u.x, 0f);
                var normal = world.TransformDirection(KwMesh.ToUnity(outward));
                normal.y = 0f;
                edges.Add(new KwRoofEdge(world.TransformPoint(KwMesh.ToUnity(edge.Item1)),
                    world.TransformPoint(KwMesh.ToUnity(edge.Item2)), normal.normalized, edge.Item3));
            }
            return true;
        }

        /// <summary>The drawn outline, in kit space from the aft transom to the fore, then back down the other side.</summary>
        public static List<(Vector3 From, Vector3 To, string Face)> KitEdges(KwCabinSpec spec)
        {
            // The aft edge runs from the starboard point to the port point, so its outward normal
            // points aft. The same rule holds on every side as the loop continues.
            var roof = KwCabinOutline.Roof(spec);
            var edges = new List<(Vector3, Vector3, string)>();
            float z = spec.Top;
            var aft = roof[0];
            var fore = roof[roof.Count - 1];
            Edge(edges, new Vector3(aft.Item1, -aft.Item3, z), new Vector3(aft.Item1, aft.Item2, z), "aft");
            for (int k = 0; k + 1 < roof.Count; k++)
                Edge(edges, new Vector3(roof[k].Item1, roof[k].Item2, z),
                    new Vector3(roof[k + 1].Item1, roof[k + 1].Item2, z), "port");
            Edge(edges, new Vector3(fore.Item1, fore.Item2, z), new Vector3(fore.Item1, -fore.Item3, z), "fore");
            for (int k = roof.Count - 1; k > 0; k--)
                Edge(edges, new Vector3(roof[k].Item1, -roof[k].Item3, z),
                    new Vector3(roof[k - 1].Item1, -roof[k - 1].Item3, z), "starboard");
            return edges;
        }

        /// <summary>
        /// Edges of 0.05 or shorter are left out, so an end that narrows to a point has no end
        /// edge.
        /// </summary>
        private static void Edge(List<(Vector3, Vector3, string)> edges, Vector3 a, Vector3 b, string side)
        {
            if ((b - a).sqrMagnitude > 0.05f * 0.05f) edges.Add((a, b, side));
        }

        /// <summary>
        /// Needs a valid network view, a ZDO and a prefab recognised as a house part. The spec
        /// comes from the ZDO's "kw_span" string.
        /// </summary>
        public static bool Spec(Piece piece, out KwCabinSpec spec)
        {
            spec = null;
            var view = piece != null ? piece.m_nview : null;
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || !KwHouses.IsPart(Utils.GetPrefabName(piece.gameObject))) return false;
            var text = zdo.GetString("kw_span", "");
            if (!ReferenceEquals(text, lastText)) { lastText = text; last = KwCabinSpec.TryParse(text, out var cabin) ? cabin : null; }
            spec = last;
            return last != null;
        }

        /// <summary>
        /// The point is moved into kit space. It must be within OnTop of the roof height, within
        /// 0.05 of the x range, and within 0.05 of each side's reach at that x.
        /// </summary>
        public static bool OnRoof(Piece piece, Vector3 point)
        {
            if (!Spec(piece, out var spec)) return false;
            var kit = KwMesh.ToKit(piece.transform.InverseTransformPoint(point));
            if (Mathf.Abs(kit.z - spec.Top) > OnTop || kit.x < spec.X0 - 0.05f || kit.x > spec.X1 + 0.05f)
                return false;
            float port = KwCabinOutline.Reach(spec, spec.Left, kit.x, spec.Top);
            float stbd = KwCabinOutline.Reach(spec, spec.Right, kit.x, spec.Top);
            return kit.y < port + 0.05f && kit.y > -stbd - 0.05f;
        }
    }

    public static class KwCabinShape
    {
        /// <summary>
        /// An unbuilt cabin yields only the frame in the Wood layer. Otherwise raised sides are
        /// drawn only when some station is more than 0.01 tall, followed by walls, the roof and
        /// posts.
        /// </summary>
        public static KwHouseLayers Layers(KwCabinSpec spec, KwBiomeTier tier, bool one = false)
        {
            var layers = new KwHouseLayers(one);
            if (spec.Unbuilt != null)
            {
                layers.Draw(layers.Wood, b => Frame(b, spec), true);
                return layers;
            }
            var raised = Raised(spec);
            if (raised.Exists(s => s.Half[1].y - s.Half[0].y > 0.01f))
                layers.Draw(layers.Hull, b => Sides(b, spec, raised), true);
            foreach (var wall in KwCabinWalls.Of(spec))
                layers.Draw(layers.Hull, b => KwCabinWallMesh.Draw(b, wall), true);
            KwCabinRoof.Draw(layers, spec, tier);
            layers.Draw(layers.Wood, b => KwCabinPosts.Draw(b, spec), false);
            return layers;
        }

        /// <summary>
        /// Turns each inside station into a vertical span at its rim x, from the rim (never below
        /// Floor) up to Top (never below that start). With rim 0.3, Floor 0.5 and Top 1.2 the span
        /// is 0.5 to 1.2.
        /// </summary>
        public static List<Station> Raised(KwCabinSpec spec)
        {
            if (spec.Unbuilt != null) return new List<Station>();
            return KwCabinOutline.Inside(spec).ConvertAll(s =>
            {
                var rim = s.Half[s.Half.Length - 1];
                float low = Mathf.Max(rim.y, spec.Floor);
                return new Station(s.X, new[] { new Vector2(rim.x, low), new Vector2(rim.x, Mathf.Max(spec.Top, low)) });
            });
        }

        /// <summary>
        /// Strake gaps and end caps are drawn only for sides at the hull, using a girth with holes
        /// cut for the raised openings. Transoms are tried at the first and last stations.
        /// </summary>
        private static void Sides(MeshBuilder b, KwCabinSpec spec, List<Station> raised)
        {
            var girth = new KwGirth(raised, 0f, false, false)
            {
                Holes = KwOpeningSkin.Holes(KwOpeningSurfaces.RaisedOpenings(spec))
            };
            foreach (var (side, sign) in new[] { (spec.Left, 1f), (spec.Right, -1f) })
            {
                if (!side.AtHull) continue;
                for (int k = 0; k + 1 < raised.Count; k++) KwStrakes.Gap(b, girth, k, sign);
                KwStrakes.EndCap(b, girth, 0, sign);
                KwStrakes.EndCap(b, girth, raised.Count - 1, sign);
            }
            Transom(b, spec, raised[0], spec.Back, -1f);
            Transom(b, spec, raised[raised.Count - 1], spec.Front, 1f);
        }

        /// <summary>
        /// Skipped for open or unclosed ends, or when the station is 0.05 tall or less.
        /// </summary>
        private static void Transom(MeshBuilder b, KwCabinSpec spec, Station at, KwCabinEnd end, float outward)
        {
            if (end.Hull == KwCabinEnd.Open || !KwCabinOutline.Closed(spec, end) || at.Half[1].y - at.Half[0].y <= 0.05f)
                return;
            KwPlanks.TransomBoard(b, end.Hull == KwCabinEnd.Flat ? at : Pointed(spec, at, outward), outward, 0f);
        }

        /// <summary>
        /// Moves the station 0.025 beyond the end and lowers its bottom to Floor when Floor is
        /// lower.
        /// </summary>
        private static Station Pointed(KwCabinSpec spec, Station at, float outward)
        {
            return new Station(at.X - outward * 0.025f,
                new[] { new Vector2(at.Half[0].x, Mathf.Min(at.Half[0].y, spec.Floor)), at.Half[1] });
        }

        /// <summary>
        /// Beams are 0.06 square: uprights at the four corners, a crossbeam on top of each end, and
        /// two top rails along the length. The half width is measured 0.05 above the floor, at
        /// least 0.15, and the length is at least 0.5.
        /// </summary>
        private static void Frame(MeshBuilder b, KwCabinSpec spec)
        {
            const float least = 0.15f;
            var middle = KwCabinOutline.Up(spec, spec.Length / 2f);
            float half = Mathf.Max(least, KwShapes.InsideWidth(middle.Half, spec.Floor + 0.05f));
            float beam = 0.06f;
            float length = Mathf.Max(spec.Length, 0.5f);
            float bottom = spec.Floor - 0.05f;
            float top = spec.Top;
            foreach (float x in new[] { 0f, length - beam })
            {
                foreach (float y in new[] { -half, half - beam })
                    Solid.Box(b, new Vector3(x, y, bottom), new Vector3(x + beam, y + beam, top));
                Solid.Box(b, new Vector3(x, -half, top - beam), new Vector3(x + beam, half, top));
            }
            foreach (float y in new[] { -half, half - beam })
                Solid.Box(b, new Vector3(0f, y, top - beam), new Vector3(length, y + beam, top));
        }

        /// <summary>
        /// Trapezoid sum of station heights over x, doubled only when both sides are at the hull.
        /// </summary>
        public static float SidesArea(KwCabinSpec spec)
        {
            var raised = Raised(spec);
            int sides = (spec.Left.AtHull ? 1 : 0) + (spec.Right.AtHull ? 1 : 0);
            float area = 0f;
            for (int k = 0; k + 1 < raised.Count; k++)
            {
                float h0 = raised[k].Half[1].y - raised[k].Half[0].y;
                float h1 = raised[k + 1].Half[1].y - raised[k + 1].Half[0].y;
                area += (h0 + h1) / 2f * (raised[k + 1].X - raised[k].X);
            }
            return area * sides;
        }

        public static float WallArea(KwCabinSpec spec)
        {
            float area = SidesArea(spec);
            foreach (var wall in KwCabinWalls.Of(spec)) area += KwCabinWalls.Area(wall.Outline);
            return area;
        }
    }

    /// <summary>
    /// Hull holds Open, Pointed or Flat.
    /// </summary>
    public readonly struct KwCabinEnd
    {
        public const int Open = 0;
        public const int Pointed = 1;
        public const int Flat = 2;

        public KwCabinEnd(int hull, float inset)
        { Hull = hull; Inset = inset; }
        public int Hull { get; }
        public float Inset { get; }
    }

    public readonly struct KwCabinSide
    {
        public KwCabinSide(float @base, float inset)
        { Base = @base; Inset = inset; }
        public float Base { get; }
        public float Inset { get; }
        public float Total => Base + Inset;
        /// <summary>
        /// A side counts as at the hull when Base plus Inset is below 0.001; for example, base 0
        /// and inset 0.
        /// </summary>
        public bool AtHull => Total < 0.001f;
    }
}
