using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>The pennant at a staff's head, the ship's flag.
    ///
    /// It is a separate mesh rather than part of the trunk, so it can stir
    /// in the wind while everything else stays planted. Its front edge is
    /// held to the staff, and the rest streams out behind it, lifting as
    /// the wind rises.</summary>
    public sealed class KwPennant : MonoBehaviour
    {
        /// <summary>
        /// Add finds and replaces an earlier pennant by this name.
        /// </summary>
        public const string Name = "pennant";

        /// <summary>How many bands the cloth streams out in.</summary>
        private const int Segments = 12;
        /// <summary>the hoist, the root and each band's end, each a pair of
        /// top and bottom verts</summary>
        private const int Stations = Segments + 2;

        /// <summary>Redrawn every frame within Near, every Far seconds
        /// beyond it, and not at all past Range.</summary>
        private const float Far = 0.05f;
        /// <summary>
        /// World distances, compared squared in Update.
        /// </summary>
        private const float Near = 35f;
        private const float Range = 80f;

        /// <summary>How far along the strip the turn into the wind builds up.</summary>
        private const float Ramp = 0.3f;

        /// <summary>
        /// The staff's axis in the pennant's local frame.
        /// </summary>
        private static readonly Vector3 Staff = Vector3.up;

        private KwPennantHoist hoist;
        private float wait;
        private Mesh mesh;
        private Renderer look;
        private KwShipWind ship;
        /// <summary>
        /// Set around each guarded draw. It stays set, stopping every later redraw, only if that
        /// call does not return.
        /// </summary>
        private bool broken;
        /// <summary>
        /// Verts come in pairs per station: even indices on the top edge, odd on the bottom.
        /// </summary>
        private Vector3[] vertices = new Vector3[2 * Stations];

        public static void Add(Transform mast, KwMastSpec spec)
        {
            // Any earlier pennant goes first, even when no new one is built. It is renamed because
            // Destroy only takes effect at the end of the frame, and Find by name would still see
            // it until then.
            Transform had = mast.Find(Name);
            if (had != null)
            {
                had.name = "pennant_gone";
                UnityEngine.Object.Destroy(had.gameObject);
            }
            if (!spec.Tops.HasPennant || !KwShipBody.Drawn) return;
            var hoist = new KwPennantHoist(spec.Mast, spec.Tops.StaffTop(spec.Mast));
            var go = new GameObject(Name) { layer = mast.gameObject.layer };
            go.transform.SetParent(mast, false);
            // The mesh is laid out from the hoist's head down, so the object sits at hoist.Top.
            go.transform.localPosition = KwMesh.ToUnity(new Vector3(0f, 0f, hoist.Top));
            go.AddComponent<MeshFilter>();
            Renderer drawn = go.AddComponent<MeshRenderer>();
            drawn.sharedMaterial = KwPennantLook.Of(spec.Tops.Pennant, spec);
            drawn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.AddComponent<KwMeshOwner>();
            // hoist has to be set here, before Start runs on a later frame and builds from it.
            go.AddComponent<KwPennant>().hoist = hoist;
            hoist.Lash(go.transform);
        }

        private void Start()
        {
            mesh = new Mesh { name = "KW_pennant" };
            // Only the vertices are rewritten on each draw. UVs, colours and triangles are set
            // once and stay valid because the vertex count never changes.
            mesh.MarkDynamic();
            Shape(vertices, hoist, Vector3.back, Vector3.up, 0f, 0f);
            mesh.vertices = vertices;
            mesh.uv = Uvs(hoist.Root / hoist.Length);
            mesh.colors = White(vertices.Length);
            mesh.triangles = Triangles();
            GetComponent<MeshFilter>().sharedMesh = mesh;
            look = GetComponent<Renderer>();
            ship = GetComponentInParent<KwShipWind>();
            // Drawn at once, so the first frame already shows the live wind.
            Draw();
        }

        private void Update()
        {
            if (broken || mesh == null || !KwIcons.CanRender) return;
            // wait counts down between redraws: zero within Near, and Far seconds beyond it.
            wait -= Time.deltaTime;
            if (wait > 0f) return;
            Camera cam = Utils.GetMainCamera();
            // With no camera the distance counts as infinite, so nothing is drawn.
            float d2 = cam != null ? (cam.transform.position - transform.position).sqrMagnitude : float.MaxValue;
            wait = d2 > Near * Near ? Far : 0f;
            // The delay is reset before this check, so a hidden or distant pennant is looked at
            // again after the same interval.
            if ((look != null && !look.isVisible) || d2 > Range * Range) return;
            broken = true;
            PatchGuard.Guard.Run<KwPennant>("Broadside pennant", p => p.Draw(), this);
            broken = false;
        }

        private void Draw()
        {
            var wind = Air();
            // The time is wrapped to an hour so it keeps its precision as a float. Time.time is
            // used when there is no ZNet.
            float now = (ZNet.instance != null ? (float)(ZNet.instance.GetTimeSeconds() % 3600.0) : Time.time);
            // Wind and world up are taken into the pennant's local frame, where Shape works.
            Shape(vertices, hoist, transform.InverseTransformDirection(wind.Dir),
                transform.InverseTransformDirection(Vector3.up), wind.Strength, now);
            mesh.vertices = vertices;
            // Normals, tangents and bounds follow the moved verts. The bounds also decide the
            // isVisible check in Update.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
        }

        /// <summary>The air, in one figure each: which way the cloth streams,
        /// and how hard. The streamed vector is the wind taken against the
        /// ship's own motion, so under way it slants back the way the ship
        /// is going.</summary>
        private (Vector3 Dir, float Strength) Air()
        {
            EnvMan env = EnvMan.instance;
            // With no environment, the cloth streams back at strength 0.3.
            if (env == null) return (Vector3.back, Ramp);
            float intensity = Mathf.Clamp01(env.GetWindIntensity());
            // Wind speed runs from 11 in a calm to 22 at full intensity.
            float speed = 22f * Mathf.Sqrt(Mathf.Lerp(0.25f, 1f, intensity));
            Vector3 blow = env.GetWindDir();
            Vector3 way = ship != null ? ship.Velocity : Vector3.zero;
            // This is the apparent wind: the true wind less the ship's velocity, both flattened to
            // the horizontal.
            Vector3 along = new Vector3(blow.x, 0f, blow.z).normalized * speed - new Vector3(way.x, 0f, way.z);
            // Strength scales with the apparent wind against the true, capped at 1.5 times. At
            // intensity 0.5 the speed is about 17.4, and heading straight into it at 8.7 gives a
            // ratio of 1.5 and a strength of 0.75. Running with the wind at its own speed gives
            // zero strength and a zero direction, which Shape falls back from.
            return (along, Mathf.Clamp01(intensity * Mathf.Min(1.5f, along.magnitude / speed)));
        }

        /// <summary>Built along the staff, local up, with the cloth streaming
        /// off it. The first two verts hug the staff, the next two are the
        /// root, and the bands beyond are laid out by the fly.</summary>
        public static void Shape(Vector3[] into, KwPennantHoist hoist, Vector3 wind, Vector3 up,
            float strength, float now)
        {
            // A zero up falls back to local up.
            up = up.sqrMagnitude > 1e-6f ? up.normalized : Vector3.up;
            // flat is the wind with its vertical part taken out. edge is that again, squared to
            // the staff, so the cloth leaves the staff at right angles.
            Vector3 flat = Square(wind, up, Vector3.Cross(up, Vector3.right));
            Vector3 edge = Square(flat, Staff, Vector3.back);

            // Verts 0 and 1 lie on the staff's surface, at the hoist's head and Width lower at its
            // foot.
            into[0] = edge * hoist.AtHead;
            into[1] = edge * hoist.AtFoot - Staff * hoist.Width;
            float root = hoist.Root / hoist.Length;
            float half = Half(hoist, root);
            // The root's middle is Root out from the hoist's middle; Fly starts from here.
            Vector3 mid = (into[0] + into[1]) / 2f + edge * hoist.Root;
            into[2] = mid + Staff * half;
            into[3] = mid - Staff * half;

            Fly(into, hoist, (flat, edge, up), strength, now, mid);
        }

        /// <summary>The cloth: band by band from the root out, turned from the
        /// hoist's edge into the wind and lifted in a wave that runs along it.</summary>
        private static void Fly(Vector3[] into, KwPennantHoist hoist, (Vector3 Flat, Vector3 Edge, Vector3 Up) air,
            float strength, float now, Vector3 centre)
        {
            Vector3 across = Vector3.Cross(air.Up, air.Flat);
            across = across.normalized;
            // Calm cloth bends down hard, by 1.15 radians, while a full wind leaves only 0.12.
            float turn = Mathf.Lerp(1.15f, 0.12f, strength);
            // Wave height runs from 3% to 8% of the length, and wave speed from 0.45 to 1.5 cycles
            // a second.
            float lift = (0.03f + 0.05f * strength) * hoist.Length;
            float rate = 0.45f + 1.05f * strength;
            float root = hoist.Root / hoist.Length;
            // Each band covers an equal share of the length beyond the root.
            float step = (hoist.Length - hoist.Root) / Segments;
            for (int k = 1; k <= Segments; k++)
            {
                // How far along the strip this band's end sits, 0 at the
                // hoist and 1 at the free end, and how much of the turn
                // into the wind it has been through.
                float stream = k / (float)Segments;
                float through = Build((k - 0.5f) / Segments);
                // The bend grows from 0.7 to 1.3 times turn along the strip, held back until the
                // turn into the wind is done.
                float bow = turn * (0.7f + 0.6f * (k - 0.5f) / Segments) * through;
                Vector3 way = Vector3.Lerp(air.Edge, air.Flat, through).normalized * Mathf.Cos(bow);
                // way tips down from the streaming direction by bow.
                way -= Vector3.Lerp(Staff, air.Up, through).normalized * Mathf.Sin(bow);
                centre += way * step;

                // Band k ends at station k+1, so the bands fill verts 4 to 27.
                float along = Along(k + 1, root);
                float phase = 2f * Mathf.PI * (1.2f * along - rate * now);
                // The lift grows with the square of the distance along, so the root barely moves
                // and the tip swings fully.
                float raised = lift * stream * stream;
                // The twist is damped while the lift is under 1/8.
                float twist = 0.18f * Mathf.Cos(phase) * Mathf.Min(1f, 8f * raised);
                float half = Half(hoist, along);
                Vector3 rise = centre + across * (raised * Mathf.Sin(phase));
                Vector3 dir = way;
                Vector3 up = Vector3.Lerp(Staff, air.Up, Build(stream)).normalized;
                Vector3 bar = Edge(dir, up, twist);
                into[2 + 2 * k] = rise + bar * half;
                into[3 + 2 * k] = rise - bar * half;
            }
        }

        private static Vector3 Edge(Vector3 dir, Vector3 lift, float twist)
        {
            // lift loses its part along dir, then is turned about dir by twist.
            Vector3 edge = (lift - dir * Vector3.Dot(lift, dir)).normalized;
            return edge * Mathf.Cos(twist) + Vector3.Cross(dir, edge) * Mathf.Sin(twist);
        }

        private static Vector3 Square(Vector3 way, Vector3 axis, Vector3 fallback)
        {
            way -= axis * Vector3.Dot(way, axis);
            // When way lies along the axis nothing is left of it, so the fallback is used.
            return way.sqrMagnitude > 1e-6f ? way.normalized : fallback.normalized;
        }

        /// <summary>
        /// Rises smoothly over the first 30% of the strip and holds at 1 beyond that, since
        /// SmoothStep clamps.
        /// </summary>
        private static float Build(float v) => Mathf.SmoothStep(0f, 1f, v / Ramp);

        /// <summary>Half the cloth's width at <paramref name="u"/> along the
        /// strip, tapering toward the free end.</summary>
        private static float Half(KwPennantHoist hoist, float u) => hoist.Width * (1f - 0.92f * u) / 2f;

        /// <summary>How far along the strip a station sits, from the hoist
        /// to the free end.</summary>
        private static float Along(int k, float root) => k == 0 ? 0f : root + (1f - root) * (k - 1) / Segments;

        private static Vector2[] Uvs(float root)
        {
            var into = new Vector2[2 * Stations];
            for (int k = 0; k < Stations; k++)
            {
                // Across the middle of the texture, from 0.3 to 0.7 along it.
                float u = Ramp + 0.4f * Along(k, root);
                // v is 0.6 on the top edge and 0.4 on the bottom.
                into[2 * k] = new Vector2(u, 0.6f);
                into[2 * k + 1] = new Vector2(u, 0.4f);
            }
            return into;
        }

        private static Color[] White(int count)
        {
            var into = new Color[count];
            for (int i = 0; i < count; i++) into[i] = Color.white;
            return into;
        }

        private static int[] Triangles()
        {
            // Thirteen quads join the fourteen station pairs, two triangles each.
            var tris = new int[3 * 2 * (Segments + 1)];
            for (int i = 0; i <= Segments; i++)
            {
                int a = 2 * i, b = a + 1, c = a + 2, d = a + 3;
                tris[6 * i] = a; tris[6 * i + 1] = c; tris[6 * i + 2] = b;
                tris[6 * i + 3] = b; tris[6 * i + 4] = c; tris[6 * i + 5] = d;
            }
            return tris;
        }
    }

    /// <summary>The hoist the flag flies from: where the cloth meets the
    /// staff, how long and wide the pennant is, and the lashings that hold
    /// it on.</summary>
    public readonly struct KwPennantHoist
    {
        /// <summary>
        /// The hoist's head sits this far below the staff's tip, and the end lashings are set in
        /// this far.
        /// </summary>
        public const float Head = 0.012f;

        private const string LashingsName = "lashings";

        /// <summary>Just clear of the staff, so the cloth lies against it
        /// rather than inside it.</summary>
        private const float Sit = 0.003f;
        /// <summary>How far a lashing stands proud of the hoist's outer face,
        /// so it reads as a wrap.</summary>
        private const float Line = 0.006f;
        /// <summary>The clear gap kept between the inner face and a lashing, so
        /// the cord is not flush against the cloth it is hauling.</summary>
        private const float Clear = 0.004f;

        /// <summary>The share of the mast the pennant's length takes, and
        /// the width from which a hoist gets a middle lashing.</summary>
        private const float Wide = 0.3f;

        /// <summary><paramref name="mast"/> is the mast's height, and
        /// <paramref name="staffTop"/> is the staff's tip: so the hoist is sited by the dressed
        /// figures, without a rebuild of its own to read
        /// back off.</summary>
        public KwPennantHoist(float mast, float staffTop)
        {
            // Length is 30% of the mast, kept within 1.5 to 5, so a mast of 10 gives 3. Wide also
            // decides when a middle lashing is added, so changing it moves both.
            Length = Mathf.Clamp(Wide * mast, 1.5f, 5f);
            // A mast of 5 gives a width of 0.27; a mast of 10 would give 0.42, held to 0.4.
            Width = Mathf.Clamp(0.03f * mast + 0.12f, 0.18f, 0.4f);
            Top = staffTop - Head;
            // Uses the same mast and tip the staff was built from, so the inner face follows the
            // drawn taper.
            AtHead = KwMastTopShapes.StaffRadius(mast, staffTop, Top) + Sit;
            AtFoot = KwMastTopShapes.StaffRadius(mast, staffTop, Top - Width) + Sit;
        }

        public float Length { get; }
        public float Width { get; }
        public float Top { get; }
        /// <summary>The staff's own radius at the hoist's head and at its foot,
        /// plus the sit: the inner face hugs the staff in between.</summary>
        public float AtHead { get; }
        public float AtFoot { get; }

        /// <summary>How far from the staff the pennant's root sits: its
        /// width, but never less than a tenth of its length.</summary>
        public float Root => Mathf.Max(0.1f * Length, Width);

        /// <summary>Hang this hoist's lashings off the pennant's own transform,
        /// in its local frame, at the same spacing and accommodation as the
        /// roll is worn in.</summary>
        public void Lash(Transform pennant)
        {
            Material rope = KwSailCloth.Rope;
            // Without the rope material no lashings are hung.
            if (rope == null) return;
            var go = new GameObject(LashingsName) { layer = pennant.gameObject.layer };
            go.transform.SetParent(pennant, false);
            go.AddComponent<MeshFilter>().sharedMesh = Lashings();
            Renderer drawn = go.AddComponent<MeshRenderer>();
            drawn.sharedMaterial = rope;
            drawn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.AddComponent<KwMeshOwner>();
        }

        /// <summary>The hoist's lashings, in its own frame: a pair of rope
        /// rings at each depth, just proud of the staff.</summary>
        public Mesh Lashings()
        {
            var m = new MeshBuilder(Vector3.zero);
            foreach (float at in Depths())
            {
                // This takes the radius back to the staff's own at this depth; the rings stand
                // Clear plus Line out from it.
                float radius = Mathf.Lerp(AtHead, AtFoot, at / Width) - Sit;
                // Two rings per depth, one Line above it and one below.
                foreach (float to in new[] { -Line, Line })
                    KwRound.Ring(m, new Vector3(0f, 0f, to - at), Vector3.forward, radius + Clear + Line, Line, 8, 4);
            }
            return m.ToMesh("KW_pennant_lashings");
        }

        /// <summary>One lashing near the head and one near the foot, and a
        /// middle one on a wide hoist.</summary>
        public float[] Depths()
        {
            float end = Head;
            // A 0.4 hoist gets lashings at 0.012, 0.2 and 0.388.
            return Width >= Wide ? new[] { end, Width / 2f, Width - end } : new[] { end, Width - end };
        }
    }

    /// <summary>What the pennant is made of: the sails' own cloth, or
    /// one of the dyes.</summary>
    public static class KwPennantLook
    {
        /// <summary>the code for a pennant of the sails' own cloth, and what
        /// an unknown label falls back to</summary>
        public const string Cloth = "cloth";

        /// <summary>The labels offered: none and the sails' own cloth,
        /// plus the one now worn.</summary>
        public static string[] Choices(string code)
        {
            // Only none and cloth are always offered; a dye is listed only while it is worn.
            int now = Index(code);
            var offered = new List<string>();
            for (int i = 0; i < Colours.Length; i++)
                if (i < Offered || i == now) offered.Add(Colours[i].Label);
            return offered.ToArray();
        }

        public static string Label(string code) => Colours[Index(code)].Label;

        public static int Index(string code)
        {
            // Null or empty means no pennant. Any unknown code falls back to the cloth, index 1.
            if (string.IsNullOrEmpty(code)) return 0;
            for (int i = 1; i < Colours.Length; i++)
                if (Colours[i].Code == code) return i;
            return 1;
        }

        public static string CodeOf(string label)
        {
            // An unknown label falls back to the cloth.
            foreach ((string Code, string Label, Color Value) in Colours)
                if (Label == label) return Code;
            return Cloth;
        }

        /// <summary>The cloth itself, as the sails wear it, or one of the
        /// dyes laid over linen.</summary>
        public static Material Of(string code, KwMastSpec mast)
        {
            int i = Index(code);
            // None and cloth both take the first sail's cloth, or linen when there are no sails.
            if (i <= 1)
                return KwSailCloth.Of(mast.Sails.Count > 0 ? mast.Sails[0].Cloth : "linen");
            string key = Colours[i].Code;
            Material made;
            // Each dye is made once from linen and reused. One that has since been destroyed
            // compares equal to null and is made again.
            if (Dyed.TryGetValue(key, out made) && made != null) return made;
            Material linen = KwSailCloth.Of("linen");
            // Without linen nothing is made or cached.
            if (linen == null) return null;
            made = new Material(linen) { name = "broadside_pennant_" + key, color = Colours[i].Value };
            Dyed[key] = made;
            return made;
        }

        /// <summary>
        /// Index, Choices and Offered rely on none and cloth being the first two entries.
        /// </summary>
        private static readonly (string Code, string Label, Color Value)[] Colours =
        {
            ("", "None", Color.white),
            ("cloth", "As the sails", Color.white),
            ("red", "Red", new Color(0.62f, 0.13f, 0.10f)),
            ("blue", "Blue", new Color(0.16f, 0.26f, 0.56f)),
            ("green", "Green", new Color(0.20f, 0.42f, 0.20f)),
            ("yellow", "Yellow", new Color(0.82f, 0.66f, 0.20f)),
            ("black", "Black", new Color(0.12f, 0.11f, 0.10f)),
            ("white", "White", new Color(1f, 0.98f, 0.94f)),
        };

        /// <summary>how many of the first colours are always offered</summary>
        private const int Offered = 2;

        private static readonly System.Collections.Generic.Dictionary<string, Material> Dyed =
            new System.Collections.Generic.Dictionary<string, Material>();
    }
}
