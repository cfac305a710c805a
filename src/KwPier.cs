using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// One built section of a dock: its spec and material, its box colliders,
    /// its gaps, and its mesh.
    /// </summary>
    public sealed class KwPier : MonoBehaviour
    {
        /// <summary>The dock's material, looked up in <see cref="KwPierKinds"/>.</summary>
        public string Kind = "wood";

        /// <summary>The gaps along the dock's edges; <see cref="KwPierGaps.None"/>
        /// until the dock is built.</summary>
        public KwPierGaps Gaps { get; private set; } = KwPierGaps.None;
        private ZNetView view;
        /// <summary>
        /// The mesh this dock built for itself. It is destroyed when a new one replaces it and when
        /// the dock goes.
        /// </summary>
        private Mesh mesh;
        /// <summary>
        /// Until a spec is found, the ZDO is read at most once a second.
        /// </summary>
        private float nextLook;

        /// <summary>The docks that are loaded.</summary>
        public static IReadOnlyList<KwPier> Loaded => loaded;
        private static readonly List<KwPier> loaded = new List<KwPier>();

        /// <summary>The dock's spec, or null while the ZDO has not told us one.</summary>
        public KwPierSpec Spec { get; private set; }

        /// <summary>The dock's kind, its material within the shared model.</summary>
        public KwPierKind Material => KwPierKinds.Of(Kind);

        /// <summary>Whether the dock's gaps must be read again and its curbs
        /// and mesh refitted at the next Update.</summary>
        private bool regap;

        /// <summary>The middle of the deck.</summary>
        public Vector3 Middle { get; private set; }

        /// <summary>Half the diagonal of the deck.</summary>
        public float Reach { get; private set; }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            // The dock is in the loaded list from Awake until OnDestroy.
            loaded.Add(this);
        }

        private void Start()
        {
            PatchGuard.Guard.Run("Broadside dock", Look);
        }

        private void Update()
        {
            if (Spec == null)
            {
                // The spec may reach the ZDO after Start, so it is looked for again once a second
                // until one is read.
                if (Time.time >= nextLook) PatchGuard.Guard.Run("Broadside dock", Look);
            }
            else
            {
                // Once built, Update turns itself off. Regap turns it back on for a single refit.
                enabled = false;
                if (regap) PatchGuard.Guard.Run("Broadside dock", Refit);
            }
        }

        /// <summary>Read this dock's gaps again and refit its curbs and mesh
        /// at its next Update.</summary>
        public void Regap()
        {
            regap = true;
            // Update is disabled once the dock is built.
            enabled = true;
        }

        private void Refit()
        {
            regap = false;
            var plan = KwPierGaps.Of(this);
            // The gaps are always stored, but only a new shape key rebuilds the curbs and the
            // mesh.
            var changed = plan.ShapeKey != Gaps.ShapeKey;
            Gaps = plan;
            // With no spec yet there is nothing to refit; Build reads the gaps itself.
            if (Spec == null || !changed) return;
            // The curbs and the mesh follow the gaps; the pilings stay.
            KwPierBody.Curbs(transform, Spec, Material, plan);
            // The curb colliders were just replaced, so the cached support colliders must be
            // gathered again.
            KwPierBody.Resupport(GetComponent<WearNTear>());
            if (KwIcons.CanRender) Draw(Spec, Material);
        }

        private void Look()
        {
            nextLook = Time.time + 1f;
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A spec is read only once. Later changes to the ZDO string are not picked up here.
            if (Spec == null && zdo != null && KwPierSpec.TryParse(zdo.GetString("bs_pier", ""), out var got))
                Build(got);
        }

        /// <summary>Write a dock's spec to a piece's ZDO and build it on the
        /// piece if that has no spec yet.</summary>
        public static void Take(GameObject piece, KwPierSpec spec)
        {
            // The spec goes into the ZDO so that other copies of the piece find it through Look. A
            // piece without a view or ZDO is still built locally.
            piece.GetComponent<ZNetView>()?.GetZDO()?.Set("bs_pier", spec.ToString());
            var kw = piece.GetComponent<KwPier>();
            if (kw != null && kw.Spec == null) kw.Build(spec);
        }

        private void Build(KwPierSpec spec)
        {
            var kind = Material;
            // The piece's origin is the dock's near end, and the deck runs along its forward axis.
            // A length of 8 puts the middle 4 m ahead.
            var middle = transform.position + transform.forward * (spec.Length * 0.5f);
            // With a length of 8 and a width of 6, the diagonal is 10, so the reach is 5.
            var reach = new Vector2(spec.Length, spec.Width).magnitude * 0.5f;
            Middle = middle;
            Reach = reach;
            // Middle, Reach and Spec are all set before KwPierGaps.Of is handed this dock.
            Spec = spec;
            enabled = false;
            Gaps = KwPierGaps.Of(this);
            KwPierBody.Make(transform, spec, kind, Gaps);
            // The piece's cost is replaced by one reckoned from this section's size.
            GetComponent<Piece>().m_resources = KwPierCost.Requirements(kind, KwPierCost.Amount(spec), true);
            KwPierBody.Resupport(GetComponent<WearNTear>());
            if (KwIcons.CanRender) Draw(spec, kind);
            KwPierGaps.Touch(this);
        }

        private void Draw(KwPierSpec spec, KwPierKind kind)
        {
            // Without a "model" child, the dock keeps its colliders but gets no mesh.
            var model = transform.Find("model");
            if (model == null) return;
            var built = new KwPierMesh();
            KwPierShape.Build(built, spec, kind, Gaps);
            if (mesh != null) Destroy(mesh);
            mesh = built.ToMesh("bs_pier_" + kind.Id);
            model.GetComponent<MeshFilter>().sharedMesh = mesh;
            var material = KwPierLooks.Of(kind);
            // Where the kind has no look, the renderer's current material stays.
            if (material != null) model.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        private void OnDestroy()
        {
            loaded.Remove(this);
            // Touch runs under the guard here too, so a failure in it does not stop the loaded
            // list and the mesh from being cleaned up.
            PatchGuard.Guard.Run<KwPier>("Broadside dock", KwPierGaps.Touch, this);
            if (mesh != null) Destroy(mesh);
        }
    }
}
