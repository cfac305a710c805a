using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The carved heads, read once from the embedded kw_heads bundle: each
    // head style's mesh and the one material they share. Without the bundle
    // there are none, and head caps keep the scroll they are drawn with.
    public static class KwCapHeads
    {
        const string Bundle = "kw_heads";

        static Dictionary<string, KwCapHead> heads;

        public static Material Material { get; private set; }

        // The head of a style, or null for a style with none or none loaded.
        public static KwCapHead Of(string style)
        {
            Load();
            string name = KwCaps.Find(style)?.Head;
            return name != null && heads.TryGetValue(name, out KwCapHead head) ? head : null;
        }

        // The cap's model under the piece, the head warped to the cap; null where there is no head,
        // so the piece keeps the model drawn from its shape.
        public static GameObject Model(GameObject piece, KwCapSpec spec)
        {
            KwCapHead head = Of(spec.Style);
            if (head == null) return null;
            GameObject model = new GameObject("model") { layer = piece.layer };
            model.transform.SetParent(piece.transform, false);
            Mesh mesh = head.Made(spec);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = Material;
            model.AddComponent<MeshCollider>().sharedMesh = mesh;
            KwPrefabs.Anchor(model);
            return model;
        }

        static void Load()
        {
            if (heads != null) return;
            heads = new Dictionary<string, KwCapHead>();
            if (!Array.Exists(typeof(KwCapHeads).Assembly.GetManifestResourceNames(), r => r.StartsWith("Broadside.assets." + Bundle + ".", StringComparison.Ordinal)))
                return;
            AssetBundle bundle = BundlePrefabs.EmbeddedBundle.Load(typeof(KwCapHeads).Assembly, Bundle);
            foreach (KwCapStyle style in KwCaps.Styles)
            {
                GameObject prefab = style.Head != null ? bundle.LoadAsset<GameObject>(style.Head) : null;
                MeshFilter filter = prefab != null ? prefab.GetComponentInChildren<MeshFilter>(true) : null;
                if (filter == null || filter.sharedMesh == null) continue;
                heads[style.Head] = new KwCapHead(filter.sharedMesh);
                Material ??= prefab.GetComponentInChildren<Renderer>(true)?.sharedMaterial;
            }
        }
    }
}
