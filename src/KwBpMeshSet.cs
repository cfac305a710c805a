using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside;

/// <summary>The mesh makeship builds from a blueprint, one mesh per material, applied directly
/// so the build never touches the world.</summary>
public sealed class KwBpMeshSet
{
    private readonly Dictionary<Material, List<CombineInstance>> groups =
        new Dictionary<Material, List<CombineInstance>>();
    private readonly List<Mesh> temporary = new List<Mesh>();
    private static readonly int SpanHash = StringExtensionMethods.GetStableHashCode("kw_span");

    public List<(Mesh Mesh, Material[] Materials, Matrix4x4 At)> Loose { get; } =
        new List<(Mesh Mesh, Material[] Materials, Matrix4x4 At)>();

    public List<(KwBpPiece Piece, Material Material, Mesh Mesh, Matrix4x4 At)> Parts { get; } =
        new List<(KwBpPiece Piece, Material Material, Mesh Mesh, Matrix4x4 At)>();

    public List<(Vector3 At, Vector3 Out, KwDef Def)> Decks { get; set; } = new List<(Vector3 At, Vector3 Out, KwDef Def)>();

    public void Add(KwBpPiece piece, Vector3 anchor = default)
    {
        // The piece is taken as built before anything is read from it, so the matrix, the tool and
        // the cap look all come from the built piece.
        piece = KwCapEdit.AsBuilt(piece);
        // Positions are made relative to the anchor so the combined mesh sits around the anchor,
        // not at world coordinates; scale is always one.
        Matrix4x4 at = Matrix4x4.TRS(piece.Position - anchor, piece.Rotation, Vector3.one);
        if (ToolOf(piece.Prefab) != null) { Generated(piece, at); return; }
        Prefab(piece.Prefab, at, Carved(piece));
    }

    /// <summary>The look a cap piece was given, or null when the piece is no cap.</summary>
    private static Material Carved(KwBpPiece piece)
    {
        if (!KwCaps.Is(piece.Prefab)) { return null; }
        return KwTierCap.Look(piece.Prefab, KwBpData.Text(piece.Data, SpanHash),
            KwBiomeTiers.Of(piece.Data));
    }

    /// <summary>The tool a generated-structure name stands for, or null.</summary>
    private static string ToolOf(string prefab)
    {
        // Ordinal comparison keeps the prefix test independent of the current culture.
        if (!prefab.StartsWith("KW_gen_", StringComparison.Ordinal)) { return null; }
        string tool = prefab.Substring("KW_gen_".Length);
        // A "KW_gen_" name whose tool is not listed is treated as a plain prefab, not a generated
        // piece.
        return Array.IndexOf(KwToolPieces.Tools, tool) < 0 ? null : tool;
    }

    public List<(Material Material, Mesh Mesh)> Combine(string name)
    {
        var result = new List<(Material, Mesh)>();
        // Groups are combined largest first by vertex count, so the result list runs from the
        // heaviest material to the lightest.
        foreach (var group in groups.OrderByDescending(
                     g => g.Value.Sum(c => c.mesh.vertexCount)))
        {
            // UInt32 indices let one material's combined mesh go past the 65535-vertex limit of
            // 16-bit indices.
            var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            // Submeshes are merged into one and the CombineInstance transforms are applied, so
            // each result mesh has a single submesh in anchor space.
            mesh.CombineMeshes(group.Value.ToArray(), true, true);
            mesh.RecalculateBounds();
            result.Add((group.Key, mesh));
        }
        // Temporary meshes are destroyed only after every group is combined, because the
        // CombineInstances still point at them until then.
        foreach (var mesh in temporary) { UnityEngine.Object.Destroy(mesh); }
        temporary.Clear();
        // Clearing makes a second Combine call return only what was added after this one.
        groups.Clear();
        return result;
    }

    /// <summary>When set, a structure it accepts goes to Parts as its own mesh, never into the
    /// combined meshes.</summary>
    public Func<KwBpPiece, bool> Apart { get; set; }

    /// <summary>The deck openings a generated piece leaves out, when set.</summary>
    public Func<KwBpPiece, KwDef, List<Rect>> DeckHoles { get; set; }

    /// <summary>The keel lines generated pieces are seated on.</summary>
    public KwKeelLines Keels { get; set; }

    private KwSeatAt? Seat(KwBpPiece piece)
    {
        // Without keel lines, generated pieces are built unseated.
        return Keels == null ? null : new KwSeatAt(Keels, piece.Position,
            piece.Rotation * Vector3.forward);
    }

    /// <summary>Whether a piece's openings are built shut.</summary>
    public bool Shut { get; set; }

    /// <summary>A piece makeship generates: a layered house when its tool owns one, else one mesh
    /// dressed in its wood, with its openings and the deck holes respected.</summary>
    private void Generated(KwBpPiece piece, Matrix4x4 at)
    {
        string tool = ToolOf(piece.Prefab);
        string saved = KwBpData.Text(piece.Data, SpanHash) ?? "";
        // Openings are added before the house check so they are built even when the layered house
        // returns early.
        Openings(piece, tool, saved, at);
        if (KwHouses.Owns(tool)
            && Layered(piece, KwPartMeshes.Looks(tool, saved, KwBiomeTiers.Of(piece.Data)), at)) { return; }
        // The wood falls back from the cap look to the biome look to plain planks; when all are
        // null the piece's main mesh is skipped.
        Material wood = Carved(piece) ?? KwBiomeLooks.Of(tool, piece.Data) ?? KwPrefabs.Planks;
        Mesh mesh = KwPartMeshes.MeshFor(tool, saved, out KwDef def,
            DeckHoles == null ? null : (DeckHoles == null ? null : (Func<KwDef, List<Rect>>)(d => DeckHoles(piece, d))),
            KwBiomeTiers.Of(piece.Data), Seat(piece));
        // The openings already added stay even when the main mesh is skipped here.
        if (wood == null || mesh == null) { return; }
        // Planking is shifted along its forward direction before it is owned, and its paint bands
        // get the same shift, so both stay lined up.
        if (tool == "planking") { KwPlankShift.Apply(mesh, piece.Position, piece.Rotation * Vector3.forward); }
        Own(piece, wood, mesh, at);
        // The sole and paint bands need the hull definition, so they are built only for planking
        // that produced one.
        if (tool == "planking" && def != null)
        {
            Sole(piece, saved, def.Stations, at);
            Bands(piece, saved, def, at);
        }
    }

    /// <summary>Paint: the colour bands of a hull, each its own small mesh in its own colour.</summary>
    private void Bands(KwBpPiece piece, string saved, KwDef def, Matrix4x4 at)
    {
        string rest;
        // The paint part is split off the saved text; only the remainder describes the bands.
        KwPaint.Strip(saved, out rest);
        KwBiomeTier biome = KwBiomeTiers.Of(piece.Data);
        foreach ((int slot, Mesh band) in KwBandMesh.Meshes(def, rest))
        {
            KwPlankShift.Apply(band, piece.Position, piece.Rotation * Vector3.forward);
            Material paint = KwPaintLooks.For(biome, slot);
            // A band with no paint material is still tracked as temporary so Combine destroys it.
            if (paint is not null) { Own(piece, paint, band, at); } else { temporary.Add(band); }
        }
    }

    /// <summary>The sole a hull fits: its own mesh, laid along the hull's stations.</summary>
    private void Sole(KwBpPiece piece, string saved, List<Station> stations, Matrix4x4 at)
    {
        KwBiomeTier biome = KwBiomeTiers.Of(piece.Data);
        Vector3 forward = piece.Rotation * Vector3.forward;
        Material wood = KwBiomeLooks.For(KwPart.Deck, biome) ?? KwPrefabs.Planks;
        // Without a readable span there is nothing to lay the sole along.
        if (wood == null || !KwSpan.TryParse(saved, out KwSpan span)) { return; }
        // The span is seated on the keel lines when there are any; otherwise the saved span is
        // used as is.
        KwDef def = KwSole.Def(Seat(piece)?.Seated(span) ?? span,
            stations, KwSole.Seed(piece.Position, forward));
        if (def == null) { return; }
        Mesh mesh = KwMesh.Build(KwSole.Dress(def, KwSole.Gaps(piece.Position, forward, def, Decks),
            biome), false);
        // The mesh is tracked before the vertex check so an empty sole is destroyed too.
        temporary.Add(mesh);
        if (mesh.vertexCount > 0) { Group(wood, mesh, 0, at); }
    }

    /// <summary>The openings of a generated piece, open or shut as <see cref="Shut"/> says, each
    /// in its own material.</summary>
    private void Openings(KwBpPiece piece, string tool, string saved, Matrix4x4 at)
    {
        KwBiomeTier biome = KwBiomeTiers.Of(piece.Data);
        foreach ((Material material, Mesh mesh) in KwPartMeshes.Dressed(tool, saved, Shut, biome, Seat(piece)))
        {
            // Every opening mesh is tracked for destruction, including those with no material that
            // are never grouped.
            temporary.Add(mesh);
            if (material != null) { Group(material, mesh, 0, at); }
        }
    }

    /// <summary>A mesh as its own piece when the caller asked, else into the combined ship.</summary>
    private void Own(KwBpPiece piece, Material material, Mesh mesh, Matrix4x4 at)
    {
        // Meshes sent to Parts are not tracked as temporary, so Combine leaves them alive for the
        // caller.
        if (Apart != null && Apart(piece)) { Parts.Add((piece, material, mesh, at)); return; }
        temporary.Add(mesh);
        Group(material, mesh, 0, at);
    }

    /// <summary>A structure dressed in every look it holds, each its own mesh.</summary>
    private bool Layered(KwBpPiece piece, List<(Material Material, Mesh Mesh)> looks, Matrix4x4 at)
    {
        foreach ((Material material, Mesh mesh) in looks) { Own(piece, material, mesh, at); }
        // Always true: once a tool owns a house, its looks replace the single dressed mesh, even
        // when there are none.
        return true;
    }

    /// <summary>A piece of a game prefab, collected from its renderers with their own materials.</summary>
    private void Prefab(string name, Matrix4x4 at, Material carved)
    {
        // With no network scene running, prefabs cannot be looked up and the piece adds nothing.
        GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (source == null) { return; }
        Transform root = source.transform;
        // Inactive children are gathered too; Shown then drops those hidden under an inactive
        // parent.
        foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
        {
            MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
            Mesh mesh = filter.sharedMesh;
            if (renderer == null || !renderer.enabled || mesh == null || mesh.vertexCount == 0) { continue; }
            if (!Shown(filter.transform, root)) { continue; }
            // The matrix takes a part from its own space to the prefab root's space and then to
            // the piece's place, so a prefab placed anywhere in the scene still lines up.
            Renderer(mesh, Swap(renderer.sharedMaterials, carved), at * root.worldToLocalMatrix * filter.transform.localToWorldMatrix);
        }
    }

    /// <param name="carved">A cap's own look: any slot still undressed takes it.</param>
    private static Material[] Swap(Material[] materials, Material carved)
    {
        if (carved is null) { return materials; }
        return materials.Select(m => KwTierCap.Undressed(m) ? carved : m).ToArray();
    }

    /// <summary>Readable mesh: split per submesh. Unreadable, it is kept loose with its materials.</summary>
    private void Renderer(Mesh mesh, Material[] materials, Matrix4x4 at)
    {
        if (materials.Length == 0) { return; }
        // CombineMeshes needs readable vertex data, so an unreadable mesh is handed back whole in
        // Loose.
        if (!mesh.isReadable) { Loose.Add((mesh, materials, at)); return; }
        for (int i = 0; i < mesh.subMeshCount; i++)
        {
            // When there are more submeshes than materials, the extra submeshes reuse the last
            // material; e.g. 3 submeshes and 2 materials give slots 0, 1, 1.
            Material m = materials[Mathf.Min(i, materials.Length - 1)];
            if (m != null) { Group(m, mesh, i, at); }
        }
    }

    private void Group(Material material, Mesh mesh, int submesh, Matrix4x4 at)
    {
        // Materials are grouped by reference, so two material instances that look the same still
        // make separate meshes.
        if (!groups.TryGetValue(material, out var list)) { groups[material] = list = new List<CombineInstance>(); }
        list.Add(new CombineInstance { mesh = mesh, subMeshIndex = submesh, transform = at });
    }

    /// <summary>Whether every object between a part and the prefab root is active.</summary>
    private static bool Shown(Transform part, Transform root)
    {
        // The root itself is not checked, so a prefab whose root is inactive is still shown.
        for (Transform t = part; t != null && t != root; t = t.parent)
        {
            if (!t.gameObject.activeSelf) { return false; }
        }
        return true;
    }
}
