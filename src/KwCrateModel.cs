using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// Puts the crate bundle's own model on a copy of the wood chest, dressed in the
// chest's wood material, and in ship material when the crate moves with a ship.
public static class KwCrateModel
{
    public const string LookName = "crate";
    private const string ChestBody = "woodchest";
    private const float Gloss = .1f;

    // Dressed once per placeholder; the pattern rides in per instance.
    private static readonly Dictionary<Material, Material> dressed = new Dictionary<Material, Material>();

    // True when the bundle's look went under the crate and the chest's was stripped.
    public static bool Wear(GameObject crate, GameObject chest, string bundle, bool moving)
    {
        AssetBundle source = Load(bundle);
        GameObject wear = source != null ? source.LoadAsset<GameObject>(bundle) : null;
        if (source == null || wear == null)
        {
            // Without a bundle the crate keeps the chest's look untouched, since Strip has not run
            // yet.
            if (source != null)
            {
                Log.Warn("Broadside: the " + bundle + " bundle has no " + bundle
                    + " prefab; " + crate.name + " wears the wood chest's look.");
            }
            return false;
        }
        KwPrefabs.Strip(crate);
        GameObject look = UnityEngine.Object.Instantiate(wear, crate.transform, false);
        look.name = LookName;
        foreach (Transform t in look.GetComponentsInChildren<Transform>(true))
        {
            // The look takes the crate's layer so it is hit and drawn like the rest of the piece.
            t.gameObject.layer = crate.layer;
        }
        KwPrefabs.Anchor(look);
        Worn(crate, look);
        Icon(crate, source, bundle);
        // Headless runs skip material work entirely.
        if (KwIcons.CanRender)
        {
            Dress(look, chest, moving);
        }
        return true;
    }

    private static AssetBundle Load(string bundle)
    {
        string prefix = "Broadside.assets." + bundle + ".";
        // Checked before loading so a missing bundle gets its own warning rather than an
        // exception.
        if (!Array.Exists(typeof(KwCrateModel).Assembly.GetManifestResourceNames(),
            r => r.StartsWith(prefix, StringComparison.Ordinal)))
        {
            Log.Warn("Broadside: no " + bundle + " bundle embedded; that storage"
                + " crate wears the wood chest's look.");
            return null;
        }
        try
        {
            return BundlePrefabs.EmbeddedBundle.Load(typeof(KwCrateModel).Assembly, bundle);
        }
        catch (Exception e)
        {
            Log.Warn("Broadside: the " + bundle + " bundle did not load; that storage"
                + " crate wears the wood chest's look: " + e.Message);
            return null;
        }
    }

    // Every wear stage shows the bundle's look; no wet look and no fragments.
    private static void Worn(GameObject crate, GameObject look)
    {
        var wear = crate.GetComponent<WearNTear>();
        if (wear != null)
        {
            // Every wear stage shows the same look; no wet look and no fragments.
            wear.m_new = wear.m_worn = wear.m_broken = look;
            wear.m_wet = null;
            wear.m_fragmentRoots = null;
        }
    }

    // The bundle's own icon for the hammer, when it has one.
    private static void Icon(GameObject crate, AssetBundle source, string bundle)
    {
        Sprite icon = source.LoadAsset<Sprite>(bundle + "_icon");
        if (icon != null)
        {
            crate.GetComponent<Piece>().m_icon = icon;
            return;
        }
        Log.Warn("Broadside: the " + bundle + " bundle has no " + bundle
            + "_icon; " + crate.name + " keeps the wood chest's icon.");
    }

    // Every placeholder material on the look becomes the chest's wood; an empty
    // slot takes the wood as it is.
    private static void Dress(GameObject look, GameObject chest, bool moving)
    {
        Material wood = BundlePrefabs.GameMaterials.Borrow(chest, ChestBody, false);
        if (wood == null)
        {
            Log.Warn("Broadside: no woodchest material on " + chest.name
                + "; the storage crate wears its bundle's placeholder.");
            return;
        }
        foreach (Renderer r in look.GetComponentsInChildren<Renderer>(true))
        {
            r.sharedMaterials = Array.ConvertAll(r.sharedMaterials,
                m => Moving(m == null ? wood : Dressed(wood, m), moving));
        }
    }

    private static Material Moving(Material material, bool moving)
    {
        return moving ? KwShipMaterials.Ship(material) : material;
    }

    private static Material Dressed(Material wood, Material placeholder)
    {
        if (dressed.TryGetValue(placeholder, out Material made) && made != null)
        {
            return made;
        }
        return dressed[placeholder] = BundlePrefabs.GameMaterials.Plain(
            BundlePrefabs.GameMaterials.Dress(wood, placeholder), Gloss);
    }
}
