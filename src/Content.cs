using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Builds the design pieces as copies of the game's wood floor. Each copy
    /// loses the floor's model and gets one of its own, its own snap points
    /// and settings, and wears the longship's or the floor's material.
    /// </summary>
    public static class KwPrefabs
    {
        private const string Source = "wood_floor";
        private const string ShipSource = "VikingShip";
        private const string PieceShader = "Custom/Piece";
        private static readonly List<GameObject> built = new List<GameObject>();

        /// <summary>The ship built from a saved design.</summary>
        private static GameObject ship;

        /// <summary>Every piece, wood and fitting.</summary>
        public static IReadOnlyList<GameObject> All => built;

        /// <summary>Hull timber: the longship's own plank material.</summary>
        public static Material Hull { get; private set; }

        /// <summary>Deck planking: the wood floor's material.</summary>
        public static Material Planks { get; private set; }

        public static void Install(Harmony harmony)
        {
            BundlePrefabs.NetPrefabs.OnSceneAwake(harmony, scene => PatchGuard.Guard.Run("Broadside pieces", () => Build(scene)));
        }

        private static void Build(ZNetScene scene)
        {
            // Pieces are created once and kept; each later scene awake only registers the same
            // objects again with the new scene.
            if (built.Count == 0)
            {
                Create(scene);
                Log.Info($"Broadside: {KwIcons.RenderAll(built)} hammer icons rendered.");
            }

            foreach (GameObject piece in built) BundlePrefabs.NetPrefabs.Register(scene, piece);

            // The ship is made once; when it comes back null it is tried again on the next scene
            // awake.
            ship ??= KwShipPrefab.Make(scene);
            if (ship != null) BundlePrefabs.NetPrefabs.Register(scene, ship);

            // The hammer is refreshed after registration so it lists pieces the scene now knows.
            KwHammer.Refresh();
            Log.Info($"Broadside ready: {built.Count} pieces"
                   + (ship != null ? ", and the ship built from a saved design." : "; no ship: the game's Karve was not found."));
        }

        private static void Create(ZNetScene scene)
        {
            GameObject source = scene.GetPrefab(Source);
            // A copy without a Piece component could not be configured, so the whole set is
            // skipped rather than built half-made.
            if (source == null || source.GetComponent<Piece>() == null)
            {
                Log.Warn($"Broadside: the game's {Source} was not found; no pieces.");
                return;
            }

            Planks = Wood(source);
            // Falls back to the floor's material when the longship's hull is missing, so pieces
            // are never left without a wood when the floor has one.
            Hull = ShipHull(scene) ?? Planks;
            // Sail cloth is looked up here, before the catalogue is built.
            KwSailCloth.Find(scene);

            KwBiomeLooks.Make(Planks);   /// before Make: each piece's material is chosen as it's built.
            KwCatalogue.Build();
            List<KwDef> defs = new List<KwDef>(KwCatalogue.Defs.Values);

            foreach (KwDef def in defs)
            {
                // A biome look chosen for the definition wins; otherwise wood pieces wear the
                // floor's planks and the rest the hull.
                built.Add(Make(scene, source, def, KwBiomeLooks.Prefab(def) ?? (def.Wood ? Planks : Hull)));
            }
        }

        private static GameObject Make(ZNetScene scene, GameObject source, KwDef def, Material wood)
        {
            GameObject piece = BundlePrefabs.PrefabBench.Copy(source, def.Name);
            // Stripping before the model is added keeps the floor's own meshes and colliders from
            // staying under the new model.
            Strip(piece);

            // A definition with its own model builder replaces the default model entirely.
            GameObject model = def.Model?.Invoke(scene, piece) ?? Model(piece, def, wood);
            KwSnaps.Add(piece.transform, def);
            Configure(piece, def, model);
            def.Setup?.Invoke(piece);
            // Pieces of kind "gen" are expected to be named "KW_gen_" plus the tool; a shorter
            // name makes Substring throw.
            if (def.Kind == "gen")
            {
                /// What follows "KW_gen_" in the name names the tool.
                piece.AddComponent<KwGenerated>().Tool = def.Name.Substring("KW_gen_".Length);
            }
            return piece;
        }

        /// <summary>Drops every child and everything the copy drew or collided with.</summary>
        public static void Strip(GameObject piece)
        {
            // Children are removed back to front so removing one does not shift the indices still
            // to visit.
            for (int i = piece.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(piece.transform.GetChild(i).gameObject);

            Type[] drawnOrSolid = { typeof(LODGroup), typeof(Renderer), typeof(MeshFilter), typeof(Collider) };
            foreach (Type type in drawnOrSolid)
                foreach (Component part in piece.GetComponents(type)) UnityEngine.Object.DestroyImmediate(part);
        }

        /// <summary>Builds the model child: mesh, renderer, collider, anchor, and the definition's extra parts.</summary>
        private static GameObject Model(GameObject piece, KwDef def, Material wood)
        {
            GameObject model = new GameObject("model") { layer = piece.layer };
            model.transform.SetParent(piece.transform, false);

            Mesh mesh = KwMesh.Build(def, false);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = model.AddComponent<MeshRenderer>();
            if (wood != null) renderer.sharedMaterial = wood;
            // Generated pieces get a collider with no mesh, so only the anchor box and their parts
            // collide.
            model.AddComponent<MeshCollider>().sharedMesh = def.Kind == "gen" ? null : mesh;

            Anchor(model);
            if (def.Support) model.AddComponent<KwSupport>();

            foreach ((string name, Vector3 kit, Action<MeshBuilder> shape) in def.Parts)
                Part(model, def, name, kit, shape, wood);
            return model;
        }

        /// <summary>Adds a small box at the piece origin that lets an oversized mesh still receive player input.</summary>
        public static void Anchor(GameObject model)
        {
            BoxCollider box = model.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.05f, 0f);
            box.size = Vector3.one * 0.1f;
        }

        /// <summary>One extra part of the model, shaped by its builder and placed at its kit position.</summary>
        private static void Part(GameObject model, KwDef def, string name, Vector3 kit, Action<MeshBuilder> shape, Material wood)
        {
            GameObject part = new GameObject(name) { layer = model.layer };
            part.transform.SetParent(model.transform, false);
            // Kit positions are relative to the definition's pivot, which has no height; pivot.y
            // is the kit's z.
            part.transform.localPosition = KwMesh.ToUnity(kit - new Vector3(def.Pivot.x, 0f, def.Pivot.y));

            MeshBuilder builder = new MeshBuilder(Vector3.zero);
            shape(builder);
            Mesh mesh = builder.ToMesh(def.Name + "_" + name);

            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            if (wood != null) renderer.sharedMaterial = wood;
            part.AddComponent<MeshCollider>().sharedMesh = mesh;
            part.AddComponent<KwSupport>();
        }

        /// <summary>Gives the piece its name, description, category and settings, with no build cost.</summary>
        private static void Configure(GameObject copy, KwDef def, GameObject model)
        {
            Piece piece = copy.GetComponent<Piece>();
            piece.m_name = def.Label;
            piece.m_description = def.Description ?? (def.Kind == "tool" ? def.Label : "A Broadside ship design piece: free to build, and removing it gives nothing back.");
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_usage = Piece.UsageTagFlags.OceanLevel;
            piece.m_enabled = true;
            // An empty requirement list makes the piece free to build and to remove.
            piece.m_resources = new Piece.Requirement[0];

            WearNTear wear = copy.GetComponent<WearNTear>();
            if (wear == null) return;

            // These are switched off so the copy takes support and roof wear like any other piece.
            wear.m_noSupportWear = false;
            wear.m_noRoofWear = false;
            wear.m_health = 2000;
            // All three wear stages show the same model, so damage never swaps the look.
            wear.m_new = wear.m_worn = wear.m_broken = model;
            // The floor's wet look and fragment roots pointed at parts that Strip removed.
            wear.m_wet = null;
            wear.m_fragmentRoots = null;
        }

        /// <summary>The longship's hull material, or null when it isn't found.</summary>
        private static Material ShipHull(ZNetScene scene)
        {
            GameObject viking = scene.GetPrefab(ShipSource);
            if (viking == null) return null;

            foreach (MeshRenderer renderer in viking.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material material = renderer.sharedMaterial;
                // Only a renderer named "hull" whose material name starts with "ship" and uses the
                // piece shader qualifies.
                if (renderer.name == "hull" && material != null && material.name.StartsWith("ship")
                 && material.shader.name == PieceShader)
                {
                    Log.Info($"Broadside: pieces wear the longship's {material.name}.");
                    return material;
                }
            }

            Log.Warn($"Broadside: {ShipSource} has no hull material; pieces wear the wood floor's.");
            return null;
        }

        /// <summary>The source's first piece-shader material that isn't a snow variant.</summary>
        private static Material Wood(GameObject source)
        {
            foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    // Snow variants are skipped so pieces always wear the plain wood.
                    if (material != null && material.shader.name == PieceShader
                     && !material.name.ToLowerInvariant().Contains("snow"))
                    {
                        Log.Info($"Broadside: pieces wear {source.name}'s {material.name}.");
                        return material;
                    }
                }
            }

            Log.Warn($"Broadside: {source.name} has no {PieceShader} material; pieces use Unity's default.");
            return null;
        }
    }

    /// <summary>
    /// Relief lighting from height maps: derives a tangent-space normal map
    /// from a height map's greys, so the height maps stay the single source
    /// for shape.
    /// </summary>
    public static class KwRelief
    {
        public const float Scale = 5.5f;
        private const float Steepest = 1.4f;

        /// <summary>
        /// Reads the height map's greys and writes their tangent normals.
        /// Sampling wraps around the map's edges.
        /// </summary>
        public static Texture2D Normals(string file, TextureWrapMode wrapU, TextureWrapMode wrapV)
        {
            // The height map is loaded linear and readable: greys must be read as raw values, not
            // colour-corrected.
            Texture2D height = KwTextures.Load(file, linear: true, wrapU, wrapV, readable: true);
            if (height == null) return null;

            Color32[] grey = height.GetPixels32();
            int width = height.width, rows = height.height;
            // The height texture is released once its pixels are copied.
            UnityEngine.Object.Destroy(height);

            Color32[] unit = new Color32[grey.Length];
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < width; x++)
                    unit[y * width + x] = Normal(grey, width, rows, x, y);

            // The normal map is linear with mipmaps, as tangent normals must not be
            // gamma-corrected.
            Texture2D normals = new Texture2D(width, rows, TextureFormat.ARGB32, true, true)
            {
                name = file.Replace("_h.png", "_n")
            };
            normals.filterMode = FilterMode.Trilinear;
            normals.anisoLevel = 8;
            normals.wrapModeU = wrapU;
            normals.wrapModeV = wrapV;
            normals.SetPixels32(unit);
            normals.Apply(updateMipmaps: true);
            // Settled only after Apply, since compression releases the readable copy.
            KwTextures.Settle(normals);
            return normals;
        }

        /// <summary>One pixel's surface normal, from the neighbours' greys either side of it.</summary>
        private static Color32 Normal(Color32[] grey, int width, int rows, int x, int y)
        {
            int row = y * width;
            // The x and y neighbours wrap around the edges, so a tiling map has no seam; the
            // difference spans two pixels.
            float dx = Slope(grey[row + (x + 1) % width].r - grey[row + (x + width - 1) % width].r);
            // The row above minus the row below, negated, so that y points up in the texture.
            float dy = -Slope(grey[(y + rows - 1) % rows * width + x].r - grey[(y + 1) % rows * width + x].r);
            Vector3 unit = new Vector3(-dx, -dy, 1f).normalized;
            return new Color32(Byte(unit.x), Byte(unit.y), Byte(unit.z), 255);
        }

        /// <summary>
        /// A full 255 grey step over two pixels gives 255*5.5/255/2 = 2.75, clamped to 1.4.
        /// </summary>
        private static float Slope(int greys) => Mathf.Clamp(greys * Scale / 255f / 2f, -Steepest, Steepest);

        /// <summary>
        /// Maps -1..1 to 0..255; for example 0 becomes 128 and 1 becomes 255.
        /// </summary>
        private static byte Byte(float unit) => (byte)Mathf.Clamp(Mathf.RoundToInt((unit * 0.5f + 0.5f) * 255f), 0, 255);
    }
}
