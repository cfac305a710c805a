using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>The layers a finished house is built from before it is one mesh: the hull wall, the
/// deck shell, woodwork, and the plain solid for the collider. Kept apart so each one carries
/// its own material. A layer that comes out empty, a cabin without doors or windows, is not part
/// of the mesh at all. One of them can answer for all of them, where one material has to make do
/// for every face of the whole.</summary>
public sealed class KwHouseLayers
{
    public KwHouseLayers(bool one = false)
    {
        Hull = new MeshBuilder(Vector3.zero);
        // With one set, all three properties are the same builder, so Looks would draw that mesh
        // three times; such layers are meant for Whole.
        Deck = one ? Hull : new MeshBuilder(Vector3.zero);
        Wood = one ? Hull : new MeshBuilder(Vector3.zero);
        // The solid is always its own builder, so it stays a plain shape whatever the looks.
        Hard = new MeshBuilder(Vector3.zero);
    }

    public MeshBuilder Hull { get; }
    public MeshBuilder Deck { get; }
    public MeshBuilder Wood { get; }
    public MeshBuilder Hard { get; }

    /// <summary>Drawn over this layer and, unless solid is false, into the solid too.</summary>
    public void Draw(MeshBuilder look, System.Action<MeshBuilder> shape, bool solid = true)
    {
        shape(look);
        // The shape is run twice, so it must draw the same thing on each call.
        if (solid) shape(Hard);
    }

    /// <summary>The finished meshes, each in its own look; empty layers leave the list.</summary>
    public List<(Material material, Mesh mesh)> Looks(KwBiomeTier tier)
    {
        var looks = new List<(Material material, Mesh mesh)>();
        Look(looks, KwBiomeLooks.For(KwPart.Hull, tier) ?? KwPrefabs.Planks, Hull, "KW_house_hull");
        Look(looks, KwBiomeLooks.For(KwPart.Deck, tier) ?? KwPrefabs.Planks, Deck, "KW_house_deck");
        Look(looks, KwPrefabs.Planks, Wood, "KW_house_wood");
        return looks;
    }

    private static void Look(List<(Material, Mesh)> looks, Material material, MeshBuilder builder, string name)
    {
        var mesh = builder.ToMesh(name);
        // A layer with no material or no vertices is dropped and its mesh destroyed here; the
        // caller owns every mesh it gets back.
        if (material != null && mesh.vertexCount > 0) looks.Add((material, mesh));
        else Object.Destroy(mesh);
    }

    /// <summary>Every layer as its own submesh of one mesh, with the materials in the layers'
    /// order.</summary>
    public (Mesh mesh, Material[] materials) Layered(KwBiomeTier tier, string name)
    {
        var looks = Looks(tier);
        var pieces = looks.ConvertAll(l => new CombineInstance { mesh = l.mesh, transform = Matrix4x4.identity });
        var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        // Not merged into one submesh, so each layer keeps its material slot in the same order as
        // the materials returned.
        mesh.CombineMeshes(pieces.ToArray(), false, false);
        mesh.RecalculateBounds();
        foreach (var (_, piece) in looks) Object.Destroy(piece);   // the combine copied the pieces out
        return (mesh, looks.ConvertAll(l => l.material).ToArray());
    }

    /// <summary>One layer only, straight: the preview looks on one material and wants no split.</summary>
    public Mesh Whole(string name) => Hull.ToMesh(name);
}
