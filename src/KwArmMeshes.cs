/*
 * Puts meshes under a tier's material. Wear reskins a model's existing renderer and refits its
 * mesh to the look, while Child builds a new child object from a shape callback, fits its mesh and
 * gives it the look's material when one exists.
 */
using System;
using UnityEngine;

namespace Broadside;

public static class KwArmMeshes
{
    public static void Wear(Transform model, KwLook look)
    {
        MeshRenderer render = model != null ? model.GetComponent<MeshRenderer>() : null;
        Material material = KwTierMaterials.Of(look);
        // Nothing changes when the model or its renderer is missing, the look has no material, or
        // the look is Unwrapped.
        if (render == null || material == null || look == KwLook.Unwrapped)
            return;
        render.sharedMaterial = material;
        Mesh mesh = render.GetComponent<MeshFilter>().sharedMesh;
        if (mesh != null)
            KwRudderWindows.Fit(mesh, look);
    }

    public static GameObject Child(Transform parent, string name, Action<MeshBuilder> shape, KwLook look)
    {
        // The child takes the parent's layer so it falls under the same layer rules as the parent.
        GameObject made = new(name) { layer = parent.gameObject.layer };
        made.transform.SetParent(parent, false);
        MeshBuilder builder = new(Vector3.zero);
        shape(builder);
        // The mesh is named from both objects, so a child "Barrel" under "Cannon" gets the mesh
        // "Cannon_Barrel".
        Mesh mesh = builder.ToMesh(parent.name + "_" + name);
        KwRudderWindows.Fit(mesh, look);
        made.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer render = made.AddComponent<MeshRenderer>();
        Material material = KwTierMaterials.Of(look);
        if (material != null)
            render.sharedMaterial = material;
        return made;
    }
}
