using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>
/// An item's model: its old meshes and colliders come off, and one child
/// per look is built under an <c>attach</c> object, with a box collider
/// spanning them.
/// </summary>
public static class KwItemModel
{
    /// <summary>
    /// The name of the child object the item's model hangs under.
    /// </summary>
    public const string AttachName = "attach";

    /// <summary>
    /// Its own meshes and collider; what is there comes off first.
    /// </summary>
    public static void Dress(GameObject item, KwItemDef def)
    {
        Strip(item);

        var attach = new GameObject(AttachName) { layer = item.layer }.transform;
        attach.SetParent(item.transform, false);

        Bounds? bounds = null;

        // One child per distinct look, so all shapes sharing a material end up in a single mesh.
        foreach (var group in def.Parts.GroupBy(p => p.Look))
        {
            var part = KwArmMeshes.Child(attach,
                "part_" + group.Key.ToString().ToLowerInvariant(),
                b => Shapes(b, group), group.Key);

            var here = part.GetComponent<MeshFilter>().sharedMesh.bounds;
            if (bounds.HasValue)
            {
                // Accumulates the union of every part's bounds, all in the attach space.
                here.Encapsulate(bounds.Value);
            }

            bounds = here;
        }

        var collider = attach.gameObject.AddComponent<BoxCollider>();
        // A 10 cm box when the item has no parts.
        var spanned = bounds ?? new Bounds(Vector3.zero, Vector3.one * 0.1f);

        collider.center = spanned.center;

        // Never thinner than a few centimetres.
        collider.size = Vector3.Max(spanned.size, Vector3.one * 0.04f);
    }

    private static void Shapes(MeshBuilder b,
        IGrouping<KwLook, (KwLook Look, System.Action<MeshBuilder> Shape)> group)
    {
        foreach (var (_, shape) in group)
        {
            shape(b);
        }
    }

    /// <summary>
    /// Removes the item's children and its own LOD group, renderers, mesh
    /// filters and colliders.
    /// </summary>
    private static void Strip(GameObject item)
    {
        // Backwards, since destroying shifts the child indices; DestroyImmediate keeps them from
        // lingering beside the new attach.
        for (var i = item.transform.childCount - 1; i >= 0; i--)
        {
            Object.DestroyImmediate(item.transform.GetChild(i).gameObject);
        }

        // LODGroup goes first, ahead of the renderers it refers to.
        foreach (var type in new[]
        {
            typeof(LODGroup), typeof(Renderer), typeof(MeshFilter), typeof(Collider)
        })
        {
            foreach (var component in item.GetComponents(type))
            {
                Object.DestroyImmediate(component);
            }
        }
    }
}
