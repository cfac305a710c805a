using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// What a repair kit looks like, once the embedded bundle ships it: the bundle's icon and model,
/// dressed from the game's own material. Without the bundle the kit keeps fine wood's look. The
/// bundle also carries the hull patch's model (<see cref="PatchModel"/>).
/// </summary>
public static class KwRepairKitLook {
    public const string Bundle = "kw_repairkit";
    public const string Item = "kw_repairkit_wood";
    public const string Patch = "kw_hullpatch_wood";
    public const string Icon = "kw_repairkit_wood_icon";

    /// <summary>How glossy a dressed material is left.</summary>
    const float Gloss = 0.1f;

    static AssetBundle bundle;
    static bool tried;

    /// <summary>The bundle, or null when there isn't one to use. Tried once, so a missing or corrupt
    /// asset doesn't try again for every item-drop that spawns.</summary>
    public static AssetBundle Source() {
        // After the first call, the result is returned as it stands, whether that is a bundle or
        // null.
        if (tried) return bundle;
        tried = true;
        if (!Embedded()) {
            Log.Info("Broadside: no kw_repairkit bundle embedded; the Wooden Repair Kit wears fine wood's look and its patches are generated.");
            return null;
        }
        try {
            bundle = BundlePrefabs.EmbeddedBundle.Load(typeof(KwRepairKitLook).Assembly, Bundle);
        } catch (Exception err) {
            Log.Warn("Broadside: the kw_repairkit bundle did not load, the kit keeps fine wood's look: " + err.Message);
        }
        return bundle;
    }

    /// <summary>
    /// The check looks only at resource names, so a bundle is loaded only when it is embedded under
    /// the assembly's assets folder.
    /// </summary>
    static bool Embedded() {
        string[] names = typeof(KwRepairKitLook).Assembly.GetManifestResourceNames();
        return Array.Exists(names, r => r.StartsWith("Broadside.assets.kw_repairkit.", StringComparison.Ordinal));
    }

    /// <summary>Gives the kit the bundle's icon and the bundle's model, dressed from the material of
    /// the game prefab it was copied from.</summary>
    public static void Wear(GameObject kit, GameObject game) {
        AssetBundle assets = Source();
        if (assets == null) return;

        Sprite icon = assets.LoadAsset<Sprite>(Icon);
        if (icon != null) kit.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new Sprite[] { icon };
        else Log.Warn("Broadside: the kw_repairkit bundle has no " + Icon + "; the kit keeps fine wood's icon.");

        GameObject model = assets.LoadAsset<GameObject>(Item);
        if (model == null) {
            Log.Warn("Broadside: the kw_repairkit bundle has no " + Item + "; the kit keeps fine wood's look.");
            return;
        }
        Model(kit, model, BundlePrefabs.GameMaterials.Borrow(game));
    }

    /// <summary>The hull patch's model from the bundle, or null when there is no bundle to take one
    /// from.</summary>
    public static GameObject PatchModel() => Source()?.LoadAsset<GameObject>(Patch);

    /// <summary>
    /// Replaces the meshes and colliders <paramref name="kit"/> carries with a copy of
    /// <paramref name="model"/>, boxed by the model's bounds, and dresses it with
    /// <paramref name="look"/> when the ship body is drawn.
    /// </summary>
    static void Model(GameObject kit, GameObject model, Material look) {
        // Everything fine wood drew and collided with is removed first, so the old model does not
        // show through or collide beside the new one.
        foreach (Type type in new[] { typeof(LODGroup), typeof(MeshRenderer), typeof(SkinnedMeshRenderer), typeof(MeshFilter), typeof(Collider) }) {
            // DestroyImmediate is used because this is a prefab being built; a deferred Destroy
            // would leave the parts in place until the end of the frame.
            foreach (Component gone in kit.GetComponentsInChildren(type, true)) UnityEngine.Object.DestroyImmediate(gone);
        }

        // The model is instantiated whole, and every part of the copy takes the kit's layer.
        GameObject part = UnityEngine.Object.Instantiate(model, kit.transform, false);
        part.name = "model";
        // The instance keeps the bundle's layers unless every child is set, which would leave it
        // out of the kit's rendering and physics.
        foreach (Transform child in part.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = kit.layer;

        // When the model has no measurable bounds, a 0.3 m cube around the origin stands in for
        // it.
        Bounds bounds = KwHullPatchBoard.Measure(part) ?? new Bounds(Vector3.zero, Vector3.one * 0.3f);
        BoxCollider box = kit.AddComponent<BoxCollider>();
        box.center = bounds.center;
        // Each side is at least 5 cm, so a flat or empty model still gets a collider that can be
        // picked up.
        box.size = Vector3.Max(bounds.size, Vector3.one * 0.05f);

        if (look != null && KwShipBody.Drawn) Dress(part, look);
    }

    /// <summary>Dresses every material of every renderer of <paramref name="model"/> from
    /// <paramref name="game"/>; an empty slot takes <paramref name="game"/> itself.</summary>
    public static void Dress(GameObject model, Material game) {
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) {
            renderer.sharedMaterials = Array.ConvertAll(renderer.sharedMaterials, m => m == null ? game : Dressed(game, m));
        }
    }

    /// <summary>
    /// Dressed materials, cached per (game, placeholder) pair.
    /// </summary>
    static readonly Dictionary<(Material, Material), Material> dressed = new Dictionary<(Material, Material), Material>();
    // The gloss of the metal parts.
    const float MetalGloss = 0.62f;
    static Material Dressed(Material game, Material placeholder) {
        // A cached material that Unity has since destroyed compares equal to null, so it is made
        // again.
        if (dressed.TryGetValue((game, placeholder), out Material made) && made != null) return made;
        // The dressed material is made plain at Gloss first, and the placeholder's metal parts
        // then take MetalGloss.
        made = BundlePrefabs.GameMaterials.Metal(BundlePrefabs.GameMaterials.Plain(BundlePrefabs.GameMaterials.Dress(game, placeholder), KwRepairKitLook.Gloss), placeholder, MetalGloss);
        return dressed[(game, placeholder)] = made;
    }
}
