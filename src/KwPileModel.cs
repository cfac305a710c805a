using System;
using System.Linq;
using BundlePrefabs;
using UnityEngine;

namespace Broadside;

// An ammunition pile's look: the wood chest's body swapped for its own bundle's model,
// the way KwCrateModel dresses the crates. Where the bundle is missing, the pile wears
// the wood chest's look. Each bundle gives its pile its own icon and its model's fill
// steps start hidden.
public static class KwPileModel
{
    public const string LookName = "pile";
    public const string FillName = "fill_";
    private const string ChestBody = "woodchest";

    public static bool Wear(GameObject pile, GameObject chest, string bundle)
    {
        // When the bundle is absent, fails to load or lacks this prefab, the pile still
        // builds dressed as the wood chest.
        var source = Load(bundle);
        // The model asset must be named exactly like its bundle.
        var ammo = source != null ? source.LoadAsset<GameObject>(bundle) : null;
        if (source == null || ammo == null)
        {
            if (source != null) Log.Warn("Broadside: the " + bundle + " bundle has no " + bundle + " prefab; " + pile.name + " wears the wood chest's look.");
            return false;
        }

        // Reached only once both loads succeed, so a failure above leaves the chest's body
        // untouched.
        KwPrefabs.Strip(pile);
        // Parented without world-space placement, so the model keeps its own local position under
        // the pile.
        var look = UnityEngine.Object.Instantiate(ammo, pile.transform, false);
        // KwPileFill finds the model by this name with transform.Find.
        look.name = LookName;
        foreach (var transform in look.GetComponentsInChildren<Transform>(true))
            transform.gameObject.layer = pile.layer;
        KwPrefabs.Anchor(look);

        Worn(pile, look);
        Icon(pile, source, bundle);
        // Hidden in the prefab, so a new pile shows empty until KwPileFill reads its inventory.
        Empty(look);
        // Uses the same flag KwPileFill checks before showing the fill.
        if (KwIcons.CanRender) Dress(look, chest);
        return true;
    }

    public static GameObject[] Fills(Transform look)
    {
        var fills = new GameObject[KwPileFill.Steps];
        for (var i = 0; i < fills.Length; i++)
            fills[i] = GameMaterials.Find(look, FillName + i)?.gameObject;
        return fills;
    }

    private static AssetBundle Load(string bundle)
    {
        if (!typeof(KwPileModel).Assembly.GetManifestResourceNames()
                .Any(name => name.StartsWith("Broadside.assets." + bundle + ".", StringComparison.Ordinal)))
        {
            Log.Warn("Broadside: no " + bundle + " bundle embedded; that ammunition pile wears the wood chest's look.");
            return null;
        }
        try
        {
            return EmbeddedBundle.Load(typeof(KwPileModel).Assembly, bundle);
        }
        catch (Exception exception)
        {
            Log.Warn("Broadside: the " + bundle + " bundle did not load; that ammunition pile wears the wood chest's look: " + exception.Message);
            return null;
        }
    }

    private static void Worn(GameObject pile, GameObject look)
    {
        var wear = pile.GetComponent<WearNTear>();
        if (wear == null) return;
        // All three wear states show the same object, so damage never changes the look.
        wear.m_new = wear.m_worn = wear.m_broken = look;
        wear.m_wet = null;
        wear.m_fragmentRoots = null;
    }

    private static void Icon(GameObject pile, AssetBundle source, string bundle)
    {
        var icon = source.LoadAsset<Sprite>(bundle + "_icon");
        if (icon != null) pile.GetComponent<Piece>().m_icon = icon;
        else Log.Warn("Broadside: the " + bundle + " bundle has no " + bundle + "_icon; " + pile.name + " keeps the wood chest's icon.");
    }

    private static void Empty(GameObject look)
    {
        var fills = Fills(look.transform);
        var found = 0;
        foreach (var fill in fills)
            if (fill != null) { fill.SetActive(false); found++; }
        // The warning lists the expected names, for example "fill_0 to fill_9".
        if (found < fills.Length)
            Log.Warn(string.Format("Broadside: the {0} model has {1} of {2} fill steps ({3}0 to {3}{4}).",
                look.name, found, fills.Length, FillName, fills.Length - 1));
    }

    private const float Gloss = 0.1f;
    private const float MetalGloss = 0.6f;
    /// <summary>
    /// One dressed material per placeholder, shared by every pile that uses it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Material, Material> dressed = new();

    // The model's placeholder materials dressed in the wood chest's body material, with
    // the metal parts given their own gloss; a missing material takes the wood itself.
    private static void Dress(GameObject look, GameObject chest)
    {
        var wood = GameMaterials.Borrow(chest, ChestBody, false);
        if (wood == null)
        {
            Log.Warn("Broadside: no woodchest material on " + chest.name + "; the ammunition pile wears its bundle's placeholder.");
            return;
        }

        foreach (var renderer in look.GetComponentsInChildren<Renderer>(true))
            renderer.sharedMaterials = Array.ConvertAll(renderer.sharedMaterials, m =>
                m == null ? (Material)wood : Dressed(wood, m));
    }

    private static Material Dressed(Material wood, Material placeholder)
    {
        // A cached material that Unity has destroyed compares equal to null and is rebuilt.
        if (dressed.TryGetValue(placeholder, out var material) && material != null) return material;
        var painted = GameMaterials.Plain(GameMaterials.Dress(wood, placeholder), Gloss);
        return dressed[placeholder] = GameMaterials.Metal(painted, placeholder, MetalGloss);
    }
}
