using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// A door's style and its wood, chosen by the biome tier's id.
/// </summary>
public static class KwDoorLooks
{
    private const string Prefab = "wood_door";
    /// <summary>The game's wood door material, tinted per tier.</summary>
    private const string Source = "door_wood";
    private static Material source;
    private static bool warned;

    // A tier without an entry keeps the wood's own colour.
    private static readonly Dictionary<string, Color> Tints = new Dictionary<string, Color>
    {
        ["meadows"] = Color.white,
        ["blackforest"] = new Color(0.78f, 0.64f, 0.5f),
        ["swamp"] = new Color(0.55f, 0.52f, 0.47f),
        ["mountains"] = new Color(0.68f, 0.66f, 0.64f),
        ["plains"] = new Color(0.62f, 0.49f, 0.37f),
        ["mistlands"] = new Color(0.62f, 0.47f, 0.44f),
        ["ashlands"] = new Color(0.34f, 0.3f, 0.29f),
    };

    private static readonly Dictionary<string, Material> made = new Dictionary<string, Material>();

    public static KwDoorStyle Style(KwBiomeTier tier)
    {
        // A null tier or a tier without an id counts as meadows; any unnamed id gets bands.
        switch (tier?.Id)
        {
            case null:
            case "meadows": return KwDoorStyle.Plain;
            case "blackforest":
            case "swamp": return KwDoorStyle.Strapped;
            default: return KwDoorStyle.Banded;
        }
    }

    /// <summary>One wood per tier, made once; without the game's door material, the
    /// opening's wood for that tier.</summary>
    public static Material Wood(KwBiomeTier tier)
    {
        // tier must not be null here, unlike Style, since its Id is read at once.
        string id = tier.Id ?? "meadows";
        if (made.TryGetValue(id, out Material cached) && cached != null) { return cached; }
        Material wood = Door();
        // Not cached, so a later call can still pick up the door material once the scene is up.
        if (wood == null) { return KwOpeningLooks.Wood(tier); }
        // A copy per tier, reset to whole-texture mapping so the door's own UV layout holds.
        cached = new Material(wood) { name = "kw_door_" + id, mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero };
        cached.color = Tints.TryGetValue(id, out Color tint) ? tint : Color.white;
        made[id] = cached;
        return cached;
    }

    /// <summary>The game's wood door material, found once the scene is up; warns once when
    /// the prefab does not carry it.</summary>
    private static Material Door()
    {
        // Before the scene is up this returns null without warning, so the warning waits for a
        // real miss.
        if (source != null || ZNetScene.instance == null) { return source; }
        GameObject door = ZNetScene.instance.GetPrefab(Prefab);
        foreach (Renderer renderer in door != null ? door.GetComponentsInChildren<Renderer>(true)
            : new Renderer[0])
        {
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material != null && material.name == Source) { return source = material; }
            }
        }
        // The warning shows once, but the search is done again on every call while nothing is
        // found.
        if (!warned) { Log.Warn($"Broadside doors: the game's {Prefab} has no {Source}; doors wear the plank wood."); }
        warned = true;
        return null;
    }
}
