using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside
{
    /// See-through stand-ins for the pieces drawn ahead of spawning: each one's own
    /// meshes under its own transform, in see-through glass, on the ghost layer.
    /// Built once per kind and banked.
    public static class KwDecorGhosts
    {
        // How many fresh copies, and how many banked ones, one frame may show.
        private const int MakeAFrame = 6;
        /// <summary>
        /// Banked copies are cheap to reuse, so four times as many are allowed per frame as fresh
        /// copies.
        /// </summary>
        private const int TakeAFrame = 24;

        // One template per kind, kept across scene loads.
        private static readonly Dictionary<string, GameObject> templates =
            new Dictionary<string, GameObject>();

        // Banked stand-ins per kind, the ones being drawn, and the plans still
        // waiting to be.
        private static readonly Dictionary<string, List<GameObject>> pool =
            new Dictionary<string, List<GameObject>>();
        private static readonly Dictionary<KwDecorPlan, GameObject> shown =
            new Dictionary<KwDecorPlan, GameObject>();
        private static readonly Queue<KwDecorPlan> waiting = new Queue<KwDecorPlan>();
        /// <summary>
        /// NameToLayer gives -1 for a missing layer, so -2 marks "not looked up yet". A missing
        /// layer becomes layer 0, and the lookup runs once.
        /// </summary>
        private static int layer = -2;
        private static int Layer
        {
            get
            {
                return layer == -2
                    ? layer = Mathf.Max(0, LayerMask.NameToLayer("ghost"))
                    : layer;
            }
        }
        private static Material plain;

        /// Drops the stand-ins no plan asks for any more; the rest stay drawn. The
        /// plans not yet shown are queued.
        public static void Show(List<KwDecorPlan> plans)
        {
            // The keys are copied first because Put removes from shown.
            var wanted = new HashSet<KwDecorPlan>(plans);
            foreach (KwDecorPlan plan in new List<KwDecorPlan>(shown.Keys))
                if (!wanted.Contains(plan))
                    Put(plan);
            // The queue is rebuilt from this list alone, so a plan queued earlier but left out now
            // is never drawn.
            waiting.Clear();
            foreach (KwDecorPlan plan in plans)
                if (!shown.ContainsKey(plan))
                    waiting.Enqueue(plan);
        }

        /// One frame's work: a banked stand-in counts against TakeAFrame, a fresh copy
        /// against MakeAFrame.
        public static void Step()
        {
            int made = 0;
            int took = 0;
            // The loop stops at 6 fresh or 24 banked copies, whichever comes first. The rest stays
            // queued for later steps.
            while (waiting.Count > 0 && made < MakeAFrame && took < TakeAFrame)
            {
                KwDecorPlan plan = waiting.Dequeue();
                // This is read before Take pops from the bank. If every banked copy is destroyed,
                // a fresh copy is made but still counts as banked.
                bool ready = Pool(plan.Kind.Name).Count > 0;
                GameObject ghost = Take(plan.Kind);
                // It is posed before it is switched on, so its first drawn frame is in place.
                ghost.transform.SetPositionAndRotation(plan.Position, plan.Rotation);
                KwDockTrim.Set(ghost, KwDecorLights.Seated(plan));
                ghost.SetActive(true);
                shown[plan] = ghost;
                if (ready)
                    took += 1;
                else
                    made += 1;
            }
        }

        /// Banks every shown stand-in for the next show and drops the queue.
        public static void Hide()
        {
            foreach (KwDecorPlan plan in new List<KwDecorPlan>(shown.Keys))
                Put(plan);
            waiting.Clear();
        }

        private static void Put(KwDecorPlan plan)
        {
            // The indexer throws for a plan not shown; every caller passes a key taken from shown.
            GameObject ghost = shown[plan];
            shown.Remove(plan);
            // A destroyed copy compares equal to null in Unity; it is dropped rather than banked.
            if (ghost == null)
                return;
            ghost.SetActive(false);
            Pool(plan.Kind.Name).Add(ghost);
        }

        private static List<GameObject> Pool(string prefab)
        {
            List<GameObject> bank;
            if (!pool.TryGetValue(prefab, out bank))
                pool[prefab] = bank = new List<GameObject>();
            return bank;
        }

        // A banked stand-in of the kind when one waits, else a fresh copy of the kind's
        // template.
        private static GameObject Take(KwDecorKind kind)
        {
            List<GameObject> bank = Pool(kind.Name);
            while (bank.Count > 0)
            {
                GameObject ghost = bank[bank.Count - 1];
                bank.RemoveAt(bank.Count - 1);
                // Destroyed copies left in the bank are skipped.
                if (ghost != null)
                    return ghost;
            }
            return Object.Instantiate(Template(kind));
        }

        // The kind's see-through copy, built once: each drawn mesh on its own child
        // under the root, posed as in the prefab, with shadows off.
        private static GameObject Template(KwDecorKind kind)
        {
            GameObject template;
            // A template that was destroyed is built again.
            if (templates.TryGetValue(kind.Name, out template) && template != null)
                return template;
            var root = new GameObject("BS_decor_ghost_" + kind.Name) { layer = Layer };
            // The template itself never draws. Copies inherit its inactive state, and Step
            // switches them on.
            root.SetActive(false);
            // The template survives scene loads, so it is built once per kind.
            Object.DontDestroyOnLoad(root);
            // Taken relative to the prefab root, so the prefab's own placement in the world drops
            // out of every pose.
            Matrix4x4 toLocal = kind.Prefab.transform.worldToLocalMatrix;
            foreach (MeshRenderer renderer
                in kind.Prefab.GetComponentsInChildren<MeshRenderer>(true))
                if (Drawn(renderer, kind.Prefab.transform))
                    Copy(root.transform, renderer, toLocal * renderer.transform.localToWorldMatrix);
            return templates[kind.Name] = root;
        }

        // A mesh that actually comes out of the prefab: its own switched on, under a
        // parent that is too, on a mesh of its own.
        private static bool Drawn(MeshRenderer renderer, Transform root)
        {
            var filter = renderer.GetComponent<MeshFilter>();
            if (!renderer.enabled || filter == null || filter.sharedMesh == null)
                return false;
            // The walk stops at the root, so the prefab root's own active flag is not checked.
            for (Transform up = renderer.transform; up != null && up != root; up = up.parent)
                if (!up.gameObject.activeSelf)
                    return false;
            return true;
        }

        private static void Copy(Transform root, MeshRenderer source, Matrix4x4 pose)
        {
            var piece = new GameObject(source.name) { layer = Layer };
            piece.transform.SetParent(root, false);
            // Column 3 of the matrix holds the translation.
            piece.transform.localPosition = pose.GetColumn(3);
            piece.transform.localRotation = pose.rotation;
            piece.transform.localScale = pose.lossyScale;
            piece.AddComponent<MeshFilter>().sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
            var copy = piece.AddComponent<MeshRenderer>();
            // One conversion per material keeps the submesh order.
            copy.sharedMaterials = System.Array.ConvertAll(source.sharedMaterials, Glass);
            copy.shadowCastingMode = ShadowCastingMode.Off;
            copy.receiveShadows = false;
        }

        // The preview glass of the piece's own material when it has a texture, else of
        // the plain one; the plain one when no glass comes of it.
        private static Material Glass(Material material)
        {
            // Only a material with _MainTex is made into glass itself; any other takes the plain
            // glass.
            Material own = material != null && material.HasProperty("_MainTex") ? material : null;
            return KwPreview.Glass(own ?? Plain()) ?? Plain();
        }

        private static Material Plain()
        {
            if (plain != null)
                return plain;
            // White at 0.4 alpha in the transparent queue, with Sprites/Default or, failing that,
            // UI/Default.
            plain = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default"))
            {
                color = new Color(1f, 1f, 1f, 0.4f),
                renderQueue = (int)RenderQueue.Transparent
            };
            return plain;
        }
    }
}
