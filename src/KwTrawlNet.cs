using System;
using System.Collections.Generic;
using UnityEngine;
using BundlePrefabs;

namespace Broadside
{
    /// The net drawn on the winch's rope, loaded from an embedded bundle. Its placeholder materials are
    /// dressed with the game's log wall material. One template, copied for each winch.
    public static class KwTrawlNet
    {
        public const string Bundle = "bs_trawlnet";
        public const string Prefab = "va_trawlnet_v001";
        public const string Attach = "tow_attach";

        private const string WallPiece = "wood_wall_log";
        private const string WallMaterial = "logwall";
        private const string WallShader = "Custom/Piece";
        private const string Frame = "frame";
        private const string Netting = "netting";
        private const float Gloss = 0.08f;

        /// <summary>
        /// Keyed by placeholder, so meshes sharing a placeholder share one dressed copy.
        /// </summary>
        private static readonly Dictionary<Material, Material> dressed = new Dictionary<Material, Material>();
        private static GameObject template;

        /// The material the netting wears.
        public static Material Hemp { get; private set; }

        public static void Load(ZNetScene scene)
        {
            // Loads once. While KwShipBody.Drawn is false nothing is tried, so a later call can
            // still load it.
            if (template != null || !KwShipBody.Drawn) return;
            // On any failure the template stays null, and Make then gives null to every winch.
            try
            {
                GameObject model = Model();
                if (model != null) template = Template(scene, model);
            }
            catch (Exception raised)
            {
                Log.Warn("Broadside: the trawl net's bundle did not load; no net is drawn: " + raised.Message);
            }
        }

        public static GameObject Make()
        {
            if (template == null) return null;
            GameObject net = UnityEngine.Object.Instantiate(template);
            // Instantiate appends "(Clone)" to the name; the bundle name replaces it.
            net.name = Bundle;
            return net;
        }

        private static GameObject Model()
        {
            string[] names = typeof(KwTrawlNet).Assembly.GetManifestResourceNames();
            // Checks for the resource first so that a missing bundle gives a warning rather than
            // an exception.
            if (Array.Exists(names, r => r.StartsWith("Broadside.assets." + Bundle + ".", StringComparison.Ordinal)) == false)
            {
                Log.Warn("Broadside: no bs_trawlnet bundle embedded; no trawl net is drawn.");
                return null;
            }
            GameObject model = EmbeddedBundle.Load(typeof(KwTrawlNet).Assembly, Bundle).LoadAsset<GameObject>(Prefab);
            if (model == null) Log.Warn("Broadside: the bs_trawlnet bundle has no " + Prefab + " prefab; no trawl net is drawn.");
            return model;
        }

        private static GameObject Template(ZNetScene scene, GameObject model)
        {
            GameObject net = PrefabBench.Copy(model, Bundle);
            Transform tow = GameMaterials.Find(net.transform, Attach);
            // Taken in the root's own space; without an attach node the default stays.
            if (tow != null) TowLocal = net.transform.InverseTransformPoint(tow.position);

            int layer = LayerMask.NameToLayer("piece");
            // true includes inactive children, so every node ends up on the piece layer.
            foreach (Transform node in net.GetComponentsInChildren<Transform>(true)) node.gameObject.layer = layer;

            Material wall = Wall(scene);
            if (wall != null) Dress(net, wall);
            else Log.Warn("Broadside: no logwall material on wood_wall_log; the trawl net wears its bundle's placeholders.");

            KwShipMaterials.Apply(net.transform);
            Log.Info(string.Format("Broadside: the trawl net loaded, its tow eye at {0}.", TowLocal));
            return net;
        }

        /// The log wall piece's own material; null where the piece or its material is absent.
        private static Material Wall(ZNetScene scene)
        {
            GameObject prefab = scene.GetPrefab(WallPiece);
            if (prefab != null)
            {
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material material in renderer.sharedMaterials)
                        if (material != null && material.name == WallMaterial && material.shader.name == WallShader) return material;
                }
            }
            return null;
        }

        /// The frame, and any mesh without a placeholder, wears the wall material as it is; every other mesh
        /// wears a copy dressed with its placeholder, shared per placeholder.
        private static void Dress(GameObject net, Material wall)
        {
            foreach (MeshRenderer mesh in net.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material placeholder = mesh.sharedMaterial;
                Material material = mesh.name == Frame || placeholder == null ? wall : Dressed(wall, placeholder);
                mesh.sharedMaterial = material;
                // Hemp is only set when Dress runs, which needs the wall material and a mesh named
                // netting.
                if (mesh.name == Netting) Hemp = material;
            }
        }

        private static Material Dressed(Material wall, Material placeholder)
        {
            // A destroyed Unity material compares equal to null, so it is dressed again.
            if (dressed.TryGetValue(placeholder, out Material made) && made != null) return made;
            return dressed[placeholder] = GameMaterials.Plain(GameMaterials.Dress(wall, placeholder), Gloss);
        }

        /// Where the tow eye sits in the net's own space; the bundle's attach point replaces it when present.
        public static Vector3 TowLocal { get; private set; } = new Vector3(0f, 0.45f, -4.5f);
    }
}
