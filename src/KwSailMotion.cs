using UnityEngine;

namespace Broadside
{
    // This instance's own dressing of its sail: its own mesh and its own weather. The kit ships
    // one shared Mesh because it never changes after the import; a fitted sail does, so two sails
    // have to stop sharing theirs first.
    public sealed class KwSailMotion : MonoBehaviour
    {
        /// <summary>
        /// A sail is redrawn at most thirty times a second near the camera, and fifteen beyond
        /// Near; past Range it is not drawn at all.
        /// </summary>
        private const float Every = 1f / 30f;
        private const float Near = 35f;
        private const float Range = 80f;

        private KwSailLayout s;
        private float hoist;
        private float period = Every, wait;
        private Mesh mesh;
        private KwSailPoint[] points = new KwSailPoint[0], edge = new KwSailPoint[0];
        private Vector3[] placed = new Vector3[0], vertices = new Vector3[0], normals = new Vector3[0];
        private Vector3[] edgeWork = new Vector3[0];
        private LineRenderer bolt;
        private Renderer look;
        private KwSailWeld weld;
        private KwSailClear clear;
        private readonly KwSailSwing swing = new KwSailSwing();
        private KwSailWind wind;
        private Vector3 lean;
        private Rigidbody ship;
        private bool looked;

        // whatever keeps the cloth out of the ship
        public IKwClothBend Bend { get; set; }

        public static void Pose(Transform cloth, KwSailLayout s, float f)
        {
            // Posing again reuses the sail's existing motion, so its weather and sway carry on
            // instead of restarting.
            var m = cloth.GetComponent<KwSailMotion>() ?? cloth.gameObject.AddComponent<KwSailMotion>();
            m.Shape(s, f);
        }

        private void Shape(KwSailLayout layout, float f)
        {
            // The two builds below write Fill on the shared layout and put it back to 1, so
            // nothing else may read Fill while this runs.
            s = layout; hoist = f;

            // the geometry is measured on the cloth both stowed and full, at this raising
            var stowed = Built(layout, f, 0f);
            var full = Built(layout, f, 1f);
            var sv = stowed.vertices;
            var fv = full.vertices;
            var fi = full.triangles;

            // The weld is built from the stowed vertices and the full triangles, so both builds
            // must give the same vertex count and order.
            weld = new KwSailWeld(sv, fi);
            clear = KwSailClear.Of(layout, sv, fv, fi);
            var most = KwSailPoints.Most(sv, fv);
            // Points are measured on welded positions, so a seam's vertices share one point and
            // cannot tear apart when the cloth moves.
            points = KwSailPoints.Of(layout, f, weld.Pick(sv), weld.Pick(fv), most);

            placed = new Vector3[points.Length];
            vertices = new Vector3[sv.Length];
            normals = new Vector3[sv.Length];

            // Only the full mesh is kept; it becomes this sail's own mesh.
            Object.Destroy(stowed);
            Swap(full);
            Edges(layout, f, most);

            look = GetComponent<Renderer>();

            // A sail posed again keeps its running wind, so a new raising does not jolt its
            // billow.
            if (wind == null) Begin();
            Draw();
        }

        private static Mesh Built(KwSailLayout layout, float f, float fill)
        {
            layout.Fill = fill;
            var m = KwSailCanvas.Cloth(layout, f);
            // Fill is always left at 1 afterwards, whatever it was before the call.
            layout.Fill = 1f;
            return m;
        }

        // The kit's sails ship one shared Mesh that never changes after import, and nothing has a
        // reason to write to it. A fitted sail does, every raising and every frame at sea, so it
        // has to own one. The shared one is destroyed once nothing can still be using it.
        private void Swap(Mesh full)
        {
            var mf = GetComponent<MeshFilter>();
            var shared = mf.sharedMesh;
            full.MarkDynamic();
            mf.sharedMesh = mesh = full;
            // The old mesh is destroyed only when it differs from the new one, so a second raising
            // frees the previous owned mesh and never the one just assigned.
            if (shared != null && shared != full) Object.Destroy(shared);
        }

        private void Edges(KwSailLayout layout, float f, float most)
        {
            var bends = transform.Find("boltrope");
            bolt = bends != null ? bends.GetComponent<LineRenderer>() : null;
            edge = KwSailPoints.Of(layout, f, EdgeAt(layout, f, 0f), EdgeAt(layout, f, 1f), most);
            edgeWork = new Vector3[edge.Length];
        }

        private static Vector3[] EdgeAt(KwSailLayout layout, float f, float fill)
        {
            layout.Fill = fill;
            // The edge is measured the same way as the cloth, stowed and full, against the same
            // "most", so the boltrope billows in step with the canvas.
            var v = KwSailCanvas.Edge(layout, f).ConvertAll(KwMesh.ToUnity).ToArray();
            layout.Fill = 1f;
            return v;
        }

        private void Begin()
        {
            wind = new KwSailWind(Random.value);
            // A zero step only settles the wind to where it is now; it does not move it.
            wind.Feel(KwSailAir.Here(transform, Vector3.zero), s.Square, hoist, 0f);
        }

        private void Update()
        {
            if (s == null || mesh == null || wind == null || !KwIcons.CanRender) return;
            wait -= Time.deltaTime;
            if (wait > 0f) return;

            // every skipped second has to be made up, or a far ship would turn slower than a near one
            var dt = Mathf.Min(period - wait, 0.25f);
            var cam = Utils.GetMainCamera();
            var d = cam != null ? (cam.transform.position - transform.position).sqrMagnitude : float.MaxValue;
            // Beyond 35 units the sail updates every 1/15 s, so each step there is about twice as
            // long as a near one.
            wait = period = d > Near * Near ? 1f / 15f : Every;
            // The timer is reset before this check, so a hidden or distant sail is looked at again
            // only once a period, not every frame.
            if (look != null && !look.isVisible || d > Range * Range) return;

            Feel(dt);
            Draw();
        }

        private void Feel(float dt)
        {
            if (!looked)
            {
                // The parent Rigidbody is looked up once and cached; a sail with none feels only
                // the wind, with no motion of its own.
                ship = GetComponentInParent<Rigidbody>();
                looked = true;
            }

            var velocity = ship != null ? ship.GetPointVelocity(transform.position) : Vector3.zero;
            wind.Feel(KwSailAir.Here(transform, velocity), s.Square, hoist, dt);

            // The fuller the sail, the shorter its stem: at full fill a square sail keeps 0.25 of
            // it and a fore-and-aft one keeps 0.5.
            var stemLen = 1f - (s.Square ? 0.75f : 0.5f) * Mathf.Min(Mathf.Abs(wind.Fill), 1f);
            // A square sail swings from the yard over its whole raised height; a fore-and-aft sail
            // uses half of the lesser of its width and raised height.
            var leech = s.Square ? hoist * s.Height : 0.5f * Mathf.Min(s.Width, hoist * s.Height);
            lean = swing.Feel(transform.rotation, velocity, Time.time, leech,
                stemLen, s.Square, dt);
        }

        private void Draw()
        {
            var now = wind.Now(s, hoist, lean);

            for (var i = 0; i < points.Length; i++) placed[i] = now.At(in points[i]);
            // Bending comes before clearing, so the last word on a point belongs to keeping it out
            // of the hull.
            Bend?.Bend(points, placed);
            clear?.Keep(placed);
            weld.Spread(placed, vertices);
            // Normals are worked out on the welded points and then spread, so both sides of a seam
            // shade alike.
            weld.Spread(weld.Normals(placed, now.Normal), normals);
            mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.RecalculateBounds();

            // The boltrope is drawn only when its point count matches the measured edge; otherwise
            // it is left as it is.
            if (bolt == null || bolt.positionCount != edge.Length) return;
            for (var i = 0; i < edge.Length; i++) edgeWork[i] = now.At(in edge[i]);
            Bend?.Bend(edge, edgeWork);
            clear?.Keep(edgeWork);
            bolt.SetPositions(edgeWork);
        }
    }
}
