using UnityEngine;

namespace Broadside;

/// <summary>A finished house's own meshes: the combined look with its materials, and the
/// collider. All of them die with the prefab.</summary>
public sealed class KwHouseMeshes : MonoBehaviour
{
    /// <summary>
    /// The meshes this component made; materials are not owned and are never destroyed here.
    /// </summary>
    private Mesh look, hard;

    /// <summary>Where the finished house stands, each mesh its own owner's; the previous ones are
    /// destroyed when it rebuilds.</summary>
    public void Wear(Mesh newLook, Material[] materials, Mesh newHard)
    {
        GetComponent<MeshFilter>().sharedMesh = newLook;
        GetComponent<MeshRenderer>().sharedMaterials = materials;
        GetComponent<MeshCollider>().sharedMesh = newHard;
        // Run after the new meshes are assigned, so nothing is left pointing at a destroyed mesh.
        Let();
        (look, hard) = (newLook, newHard);
    }

    private void OnDestroy() => Let();

    private void Let()
    {
        if (look != null) Object.Destroy(look);
        if (hard != null) Object.Destroy(hard);
    }
}
