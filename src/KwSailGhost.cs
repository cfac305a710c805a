using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// The sails of the ship you are not building yet. Their meshes hang on the fitting piece anchors below
/// the ship root, the way the ship dresses them, so the ghost needs no loaded sail prefab at all.
public static class KwSailGhost
{
    /// <summary>
    /// Any failure leaves the remaining sails out and only logs; sails already hung stay on the
    /// ghost.
    /// </summary>
    public static void Dress(GameObject entry, KwBlueprint blueprint, Vector3 anchor, List<Mesh> meshes)
    {
        try
        {
            foreach (KwBpPiece piece in blueprint.Pieces)
            {
                // The piece placed relative to the ghost's anchor, at unit scale.
                Matrix4x4 at = Matrix4x4.TRS(piece.Position - anchor, piece.Rotation, Vector3.one);
                if (piece.Prefab == "KW_gen_sail")
                {
                    Mast(entry, at, KwShipParts.Saved(piece), meshes);
                    KwRigGhost.Mast(entry, at, blueprint, piece, meshes);
                }
                else if (piece.Prefab == "KW_gen_bowsprit") Jibs(entry, at, blueprint, piece, meshes);
            }
        }
        catch (System.Exception e) { Log.Warn("Broadside: the sails of the saved ship " + blueprint.Name + " were left out of its ghost: " + e.Message); }
    }

    /// Every sail of the mast drawn fully set, from the same layout the live ship is dressed
    /// from and the same cloth and look.
    private static void Mast(GameObject entry, Matrix4x4 at, string saved, List<Mesh> meshes)
    {
        if (!KwMastSpec.TryParse(saved, out KwMastSpec spec)) return;
        foreach (KwSailLayout sail in KwSailLayout.Of(spec))
            Cloth(entry, Baked(KwSailCanvas.Cloth(sail, 1f), at * Matrix4x4.Translate(KwMesh.ToUnity(sail.ClothOrigin))), KwSailLooks.Of(sail.Spec), meshes);
    }

    /// A bowsprit's jibs, each from the layout, mesh and look the ship dresses from.
    private static void Jibs(GameObject entry, Matrix4x4 at, KwBlueprint blueprint, KwBpPiece piece, List<Mesh> meshes)
    {
        // A bowsprit that cannot be read, carries no jibs or finds no stay in the blueprint adds
        // nothing.
        if (!KwBowsprit.TryParse(KwShipParts.Saved(piece), out KwBowsprit bowsprit) || bowsprit.Jibs == 0) return;
        KwJibStay stay = KwJibStay.InBlueprint(blueprint, piece);
        if (stay == null) return;
        foreach (KwJibCut cut in KwJibPlan.Of(bowsprit, stay))
        {
            Mesh mesh = KwSailCanvas.Cloth(KwJibDress.Layout(cut, bowsprit, stay), 1f);
            Cloth(entry, Baked(mesh, at * KwJibDress.ClothAt(cut)), KwJibDress.Look(cut, bowsprit), meshes);
        }
    }

    private static void Cloth(GameObject entry, Mesh mesh, Material look, List<Mesh> meshes)
    {
        // Every mesh made goes into the caller's list, which owns it from here.
        meshes.Add(mesh);
        var instance = new GameObject("sail") { layer = entry.layer };
        // Keeping the local transform leaves the baked vertices measured from the entry.
        instance.transform.SetParent(entry.transform, false);
        instance.AddComponent<MeshFilter>().sharedMesh = mesh;
        instance.AddComponent<MeshRenderer>().sharedMaterial = look;
    }

    /// Moves a mesh's vertices by `at`, in place, and recomputes its normals and bounds.
    public static Mesh Baked(Mesh mesh, Matrix4x4 at)
    {
        Vector3[] vertices = mesh.vertices;
        for (int i = 0; i < vertices.Length; i++) vertices[i] = at.MultiplyPoint3x4(vertices[i]);
        // mesh.vertices hands back a copy, so the moved array has to be assigned back.
        mesh.vertices = vertices;
        // The move turns the cloth, so normals and culling bounds must be rebuilt.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
