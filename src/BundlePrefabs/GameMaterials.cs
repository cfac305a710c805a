using UnityEngine;

namespace BundlePrefabs;

/// <summary>The game's own materials lent to models from a bundle, and parts of those models by name.</summary>
public static class GameMaterials
{
    /// <summary>The first part named <paramref name="name"/> under <paramref name="root"/>, at any depth, or null.</summary>
    public static Transform Find(Transform root, string name)
    {
        if (root == null) return null;
        foreach (Transform child in root)
        {
            if (child.name == name) return child;
            var deeper = Find(child, name);
            if (deeper != null) return deeper;
        }
        return null;
    }

    /// <summary>
    /// The material of the prefab's renderer named <paramref name="renderer"/> (any renderer when
    /// null), or null: a copy of its own, or with <paramref name="copy"/> false the game's shared one.
    /// </summary>
    public static Material Borrow(GameObject prefab, string renderer = null, bool copy = true)
    {
        if (prefab == null) return null;
        foreach (var found in prefab.GetComponentsInChildren<Renderer>(true))
            if ((renderer == null || found.name == renderer) && found.sharedMaterial != null)
                return copy ? new Material(found.sharedMaterial) : found.sharedMaterial;
        return null;
    }

    /// <summary>A copy of the game's material standing in the placeholder's slot, under its name.</summary>
    public static Material Dress(Material game, Material placeholder) => new Material(game) { name = placeholder.name };

    /// <summary>A copy without metal or glow, at the given gloss.</summary>
    public static Material Plain(Material material, float gloss)
    {
        var plain = new Material(material) { name = material.name };
        if (plain.HasProperty("_MetallicTex")) plain.SetTexture("_MetallicTex", null);
        if (plain.HasProperty("_Metallic")) plain.SetFloat("_Metallic", 0f);
        if (plain.HasProperty("_MetallicAlphaGloss")) plain.SetFloat("_MetallicAlphaGloss", 0f);
        if (plain.HasProperty("_EmissionMap")) plain.SetTexture("_EmissionMap", null);
        if (plain.HasProperty("_EmissionColor")) plain.SetColor("_EmissionColor", Color.black);
        if (plain.HasProperty("_Glossiness")) plain.SetFloat("_Glossiness", gloss);
        return plain;
    }

    /// <summary>
    /// The placeholder's metal mask put on <paramref name="material"/>, whose masked parts take
    /// <paramref name="gloss"/>; without a mask the material is returned as it is.
    /// </summary>
    public static Material Metal(Material material, Material placeholder, float gloss)
    {
        Texture mask = Mask(placeholder, "_MetallicTex") ?? Mask(placeholder, "_MetallicGlossMap");
        if (mask == null || !material.HasProperty("_MetallicTex")) return material;
        material.SetTexture("_MetallicTex", mask);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 1f);
        if (material.HasProperty("_MetallicAlphaGloss")) material.SetFloat("_MetallicAlphaGloss", gloss);
        return material;
    }

    static Texture Mask(Material material, string property) =>
        material.HasProperty(property) ? material.GetTexture(property) : null;
}
