using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// How the anchor's gear looks: the fairlead at the side, the cable, and the anchor
/// hung or stowed.
/// </summary>
public static class KwAnchorLook
{
    public const string FairleadName = "kw_fairlead";
    public const string CableName = "kw_cable";

    /// <summary>The chock or hawse pipe with its fittings, in wood and metal to suit the tier.</summary>
    public static GameObject Fairlead(Transform windlass, KwAnchorLead lead)
    {
        var holder = new GameObject(FairleadName) { layer = windlass.gameObject.layer };
        holder.transform.SetParent(windlass, false);

        var wood = new MeshBuilder(Vector3.zero);
        var metal = new MeshBuilder(Vector3.zero);
        var dark = new MeshBuilder(Vector3.zero);
        KwAnchorLeadShapes.Draw(lead, wood, metal, dark);

        KwBiomeTier tier = KwBiomeTiers.Of(lead.Spot.Hull.Piece.Data);
        // Falls back to plain planks when the tier has no deck look.
        Part(holder.transform, "wood", wood, KwBiomeLooks.For(KwPart.Deck, tier) ?? KwPrefabs.Planks);
        Part(holder.transform, "metal", metal,
            KwTierMaterials.Of(Metals.TryGetValue(tier.Id, out KwLook look) ? look : KwLook.Silver));
        if (lead.Spot.Pipe) Part(holder.transform, "throat", dark, KwTierMaterials.Of(KwLook.BlackMetal));
        return holder;
    }

    static void Part(Transform holder, string name, MeshBuilder b, Material material)
    {
        var part = new GameObject(name) { layer = holder.gameObject.layer };
        part.transform.SetParent(holder, false);
        part.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("kw_fairlead_" + name);
        MeshRenderer r = part.AddComponent<MeshRenderer>();
        if (material != null) r.sharedMaterial = material;
    }

    /// <summary>The cable's line, under the windlass.</summary>
    public static LineRenderer Cable(Transform windlass)
    {
        var o = new GameObject(CableName) { layer = windlass.gameObject.layer };
        o.transform.SetParent(windlass, false);
        var line = o.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.widthMultiplier = 0.045f;
        line.textureMode = LineTextureMode.Tile;
        line.numCapVertices = 2;
        line.numCornerVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        if (KwSailCloth.Rope != null) line.sharedMaterial = KwSailCloth.Rope;
        return line;
    }

    /// <summary>The points, given in the windlass's own space, and a last one already in the world's.</summary>
    public static void Set(LineRenderer line, Transform windlass, List<Vector3> kit,
        Vector3? last = null)
    {
        // One extra position is kept only when a world-space last point is given.
        line.positionCount = kit.Count + (last == null ? 0 : 1);
        // Points are converted to Unity axes before moving from windlass space to world space.
        for (int i = 0; i < kit.Count; i++) line.SetPosition(i, windlass.TransformPoint(kit[i].ToUnity()));
        // The last point goes in unconverted, already in world space.
        if (last is Vector3 end) line.SetPosition(kit.Count, end);
    }

    /// <summary>The anchor hanging at its ring.</summary>
    public static void Hang(Transform anchor, KwAnchorLead lead) =>
        anchor.SetLocalPositionAndRotation(lead.Ring.ToUnity(),
            Quaternion.LookRotation(lead.Stock.ToUnity(), lead.Up.ToUnity()));

    /// <summary>The anchor back in its stowed place.</summary>
    public static void Stow(Transform anchor) =>
        anchor.SetLocalPositionAndRotation(KwAnchor.Stowed.ToUnity(), Quaternion.identity);

    static readonly Dictionary<string, KwLook> Metals = new()
    {
        ["meadows"] = KwLook.Planks,
        ["blackforest"] = KwLook.Bronze, ["swamp"] = KwLook.Iron, ["mountains"] = KwLook.Silver,
        ["plains"] = KwLook.BlackMetal,
        ["mistlands"] = KwLook.BlackMetal, ["ashlands"] = KwLook.Flametal
    };
}
