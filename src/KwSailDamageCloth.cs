using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>A rig piece's sails as they are hurt: their cloth holed, their shape bent and their lashings showing where they were torn. One per piece; nothing is redrawn while the look key stays the same.</summary>
public sealed class KwSailDamageCloth : MonoBehaviour
{
    /// <summary>
    /// Keyed by sail index: the renderer, the material it had before any holes, and the holed copy
    /// made for it, if any.
    /// </summary>
    private readonly Dictionary<int, (Renderer Renderer, Material Worn, Material Holed)> holed = new Dictionary<int, (Renderer Renderer, Material Worn, Material Holed)>();

    /// <summary>The look key of what is shown now.</summary>
    private string shown = "";

    /// <summary>Which piece on the ship this is showing.</summary>
    public int Index => piece.Index;
    private readonly Dictionary<string, (MeshFilter Filter, Mesh Original)> meshes = new Dictionary<string, (MeshFilter Filter, Mesh Original)>();
    private KwRigPiece piece;

    public static KwSailDamageCloth Add(Transform fitting, KwRigPiece piece)
    {
        KwSailDamageCloth damage = fitting.gameObject.AddComponent<KwSailDamageCloth>();
        damage.piece = piece;
        return damage;
    }

    public void Show(KwRigCondition condition)
    {
        string key = KwRigLookKey.Sails(condition, piece);
        // The look key covers everything drawn here, so an equal key means nothing needs
        // redrawing.
        if (key == shown) return;
        shown = key;
        for (int i = 0; i < piece.Sails.Count; i++)
        {
            KwSailHurt h = condition.Sail(piece.Index, i);
            Holes(i, condition.Holes(piece.Index, i));
            Droop(i, h);
            // Only fore-and-aft sails get rings along them; lashings are drawn for every sail
            // afterwards.
            if (!piece.Sails[i].Square) KwSailDamageRings.Along(this, piece, i, h, condition);
        }
        KwSailDamageRings.Lashings(this, piece, condition);
    }

    private void Holes(int i, List<KwRigMark> holes)
    {
        Renderer renderer = transform.Find(KwSailDress.Cloth(i))?.GetComponent<Renderer>();
        if (renderer == null) return;
        // The first time a sail is seen, its current material is taken as the unhurt one and kept
        // for later.
        if (!holed.TryGetValue(i, out var rec)) rec = (renderer, renderer.sharedMaterial, null);
        // The one made before this goes, so showing again does not leak a texture each time.
        Forget(rec.Holed);
        // A null result, from no holes or an unreadable texture, shows the unhurt material.
        Material h = holes.Count > 0 ? KwSailDamageHoles.Holed(rec.Worn, piece.Sails[i].Spec, holes) : null;
        // The very same material when there is nothing to cut, so an unhurt sail's render carries nothing of this.
        renderer.sharedMaterial = h ?? rec.Worn;
        holed[i] = (renderer, rec.Worn, h);
    }

    /// Give the sail's motion a bend for its hurts, or none while nothing is bent.
    private void Droop(int i, KwSailHurt h)
    {
        KwSailMotion motion = transform.Find(KwSailDress.Cloth(i))?.GetComponent<KwSailMotion>();
        // A null bend leaves the motion undisturbed.
        if (motion != null) motion.Bend = h.Bent ? new KwSailDamageDroop(piece.Sails[i], h) : null;
    }

    /// <summary>Give one of this sail's renders a mesh wear has changed the shape of, or back its own once no wear is. A changed mesh belongs to this render alone and is destroyed when replaced; the original is only put back.</summary>
    public void Wear(Transform part, Mesh mesh)
    {
        MeshFilter filter = part != null ? part.GetComponent<MeshFilter>() : null;
        if (filter == null) return;
        // Keyed by the part's instance, so each render keeps its own original mesh.
        string id = part.GetInstanceID().ToString();
        if (!meshes.TryGetValue(id, out (MeshFilter Filter, Mesh Original) rec)) meshes[id] = rec = (filter, filter.sharedMesh);
        // Only a mesh made for this render is destroyed; the shared original is never touched.
        if (filter.sharedMesh != rec.Original) Object.Destroy(filter.sharedMesh);
        filter.sharedMesh = mesh != null ? mesh : rec.Original;
    }

    /// Destroy a holed material and its texture.
    private static void Forget(Material material)
    {
        if (material == null) return;
        Object.Destroy(material.mainTexture);
        Object.Destroy(material);
    }

    private void OnDestroy()
    {
        foreach ((MeshFilter Filter, Mesh Original) rec in meshes.Values)
            if (rec.Filter != null && rec.Original != null && rec.Filter.sharedMesh != rec.Original) Object.Destroy(rec.Filter.sharedMesh);
        foreach ((Renderer Renderer, Material Worn, Material Holed) rec in holed.Values)
            Forget(rec.Holed);
    }
}
