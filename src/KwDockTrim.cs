using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Cuts a dock section's low timbers, all but a central post, once the section is moored, and disables
    /// the low colliders with them.
    /// </summary>
    public sealed class KwDockTrim : MonoBehaviour
    {
        /// <summary>
        /// Keyed by source mesh only, so the first section to trim a mesh fixes the cut for every
        /// section sharing it.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> trimmed = new Dictionary<Mesh, Mesh>();

        private const float Low = 0.45f;       // height below which timbers are cut
        private const float Post = 0.13f;      // the kept post's half width
        private const float Every = 1f;        // seconds between checks
        private const float Looks = 20f;       // seconds before giving up on a section never moored

        private bool read;
        private bool on;
        private float wait;
        private float looked;

        /// <param name="piece">the section; the prefab.</param>
        public static void Fit(GameObject piece)
        {
            piece.AddComponent<KwDockTrim>();
        }

        /// <summary>Trims or restores a built section's low timbers.</summary>
        /// <param name="trim">true to cut them.</param>
        public static void Set(GameObject root, bool trim)
        {
            KwDockTrim got = root.GetComponent<KwDockTrim>();
            // Trimming adds the component if needed; restoring never adds one.
            if (got == null && !trim) { return; }       // nothing to restore
            (got ?? root.AddComponent<KwDockTrim>()).Apply(trim);
        }

        private void Start()
        {
            var view = GetComponent<ZNetView>();
            // Without a valid ZNetView the section never checks its mooring.
            if (view == null || !view.IsValid()) { enabled = false; return; }
            Update();                                   // check before the first frame is drawn
        }

        private void Update()
        {
            wait -= Time.deltaTime;
            // Checks at most once a second. Start calls Update with wait at 0, so the first check
            // is immediate; looked counts checks, not real time, and passes 20 on the 21st, about
            // 20 s in.
            if (wait > 0f) { return; }
            wait = Every;
            looked += Every;
            bool seated = KwDockMooring.Seated(transform.position);
            // Once seated it stops checking; a section is only restored through Set.
            if (seated) { Apply(true); }
            if (seated || looked > Looks) { enabled = false; }
        }

        private readonly List<(MeshFilter filter, Mesh whole)> meshes = new List<(MeshFilter, Mesh)>();
        private readonly List<BoxCollider> feet = new List<BoxCollider>();

        /// <param name="trim">true to cut them, false to give them back.</param>
        private void Apply(bool trim)
        {
            if (!read) { Read(); }
            // Read runs before this test, so the lists are filled exactly once; a repeated call
            // with the same value changes nothing.
            if (trim == on) { return; }
            on = trim;
            foreach ((MeshFilter filter, Mesh whole) in meshes)
            {
                filter.sharedMesh = trim ? Trimmed(whole, At(filter.transform)) : whole;
            }
            foreach (BoxCollider foot in feet) { foot.enabled = !trim; }
            // Called after the colliders toggle, so it works from the new set.
            KwPierBody.Resupport(GetComponent<WearNTear>());
        }

        // The readable meshes, and the boxes other than the placement box whose top lies at or below the low line.
        private void Read()
        {
            read = true;
            // When rendering is off no meshes are read, but the low colliders are still cut.
            foreach (MeshFilter filter in KwIcons.CanRender ? GetComponentsInChildren<MeshFilter>(true) : new MeshFilter[0])
            {
                // Only readable meshes can have their corners and triangles read; others stay
                // whole.
                if (filter.sharedMesh != null && filter.sharedMesh.isReadable) { meshes.Add((filter, filter.sharedMesh)); }
            }
            foreach (BoxCollider box in GetComponentsInChildren<BoxCollider>(true))
            {
                // The box's top in section space; inactive children are included.
                Vector3 top = At(box.transform).MultiplyPoint3x4(box.center + Vector3.up * (box.size.y * 0.5f));
                if (box.gameObject.name != "kw_place" && top.y <= Low) { feet.Add(box); }
            }
        }

        // A child's space into the section's own space.
        private Matrix4x4 At(Transform part)
        {
            return transform.worldToLocalMatrix * part.localToWorldMatrix;
        }

        /// <summary>The mesh without its cut triangles, made once per source mesh.</summary>
        private static Mesh Trimmed(Mesh source, Matrix4x4 at)
        {
            Mesh made;
            // A destroyed mesh compares equal to null, so a cached mesh that was destroyed is
            // rebuilt.
            if (trimmed.TryGetValue(source, out made) && made != null) { return made; }
            // Read once, as vertices returns a fresh copy on every access.
            Vector3[] corners = source.vertices;
            made = UnityEngine.Object.Instantiate(source);
            made.name = source.name + "_trimmed";
            for (int sub = 0; sub < source.subMeshCount; sub++)
            {
                made.SetTriangles(Kept(source.GetTriangles(sub), corners, at), sub);
            }
            made.RecalculateBounds();
            return trimmed[source] = made;
        }

        private static int[] Kept(int[] triangles, Vector3[] corners, Matrix4x4 at)
        {
            var kept = new List<int>(triangles.Length);
            // The t + 2 test skips a trailing incomplete triple.
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                // A triangle goes if any one corner is cut, so triangles crossing the low line are
                // dropped whole.
                if (Cut(corners[triangles[t]], at) || Cut(corners[triangles[t + 1]], at) || Cut(corners[triangles[t + 2]], at)) { continue; }
                kept.Add(triangles[t]);
                kept.Add(triangles[t + 1]);
                kept.Add(triangles[t + 2]);
            }
            return kept.ToArray();
        }

        /// <summary>Below the low line and outside the central post.</summary>
        private static bool Cut(Vector3 corner, Matrix4x4 at)
        {
            Vector3 world = at.MultiplyPoint3x4(corner);
            // The post is a circle of radius 0.13 about the section's up axis: a corner at x 0.1,
            // z 0.05 (0.112 out) is kept, one at x 0.2, z 0 is cut.
            return world.y < Low && new Vector2(world.x, world.z).magnitude > Post;
        }
    }
}
