using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>
/// What the workbench and the ghost show while a lantern is not in the world yet: the post's mesh and
/// material, drawn only where icons can render.
/// </summary>
public static class KwDockLanternLook
{
    /// <summary>
    /// The step the workbench sketch rounds a post's length to (<see cref="Sketch"/>).
    /// </summary>
    private const float Quarter = 0.25f;
    /// <summary>
    /// The meshes the sketch has drawn, one per kind and rounded length.
    /// </summary>
    private static readonly Dictionary<string, Mesh> sketches = [];

    /// <summary>
    /// The placement ghost: the post's mesh for this kind, length and seed.
    /// </summary>
    public static void Ghost(Transform root, KwPierKind kind, float length, int seed)
    {
        var post = Post(root);
        if (post == null || !KwIcons.CanRender) {
            return;
        }

        // The previous ghost mesh is released before the next is built.
        var key = $"{kind.Id}|{length:F2}|{seed}";
        // Only one ghost mesh is kept. A new key destroys the old mesh before building the next.
        if (ghost.Item1 != key) {
            if (ghost.Item2 != null) {
                UnityEngine.Object.Destroy(ghost.Item2);
            }
            ghost = (key, KwDockLanternShape.Mesh(kind, length, seed, KwDockLanternPiece.Prefab + "_ghost"));
        }
        // The mesh is assigned as shared, so the cached mesh is not copied.
        post.GetComponent<MeshFilter>().sharedMesh = ghost.Item2;
        var material = KwPierLooks.Of(kind);
        if (material != null) {
            post.GetComponent<MeshRenderer>().sharedMaterial = material;
        }
    }

    /// <summary>
    /// The workbench's drawing: the post at its length rounded to a quarter metre, in the preview glass of its
    /// kind's material.
    /// </summary>
    public static void Sketch(Transform root, KwDockLanternSpec spec)
    {
        var post = Post(root);
        if (post == null || !KwIcons.CanRender) {
            return;
        }
        // Rounded to a quarter metre and at least 0.25. 3.37 gives 3.25, and 0.1 gives 0.25
        // instead of 0.
        var length = Mathf.Max(Quarter, Mathf.Round(spec.Length / Quarter) * Quarter);
        var key = $"{spec.Kind.Id}|{length:F2}";
        // The null test also catches a mesh that was destroyed, since Unity compares destroyed
        // objects equal to null.
        if (!sketches.TryGetValue(key, out var sketch) || sketch == null) {
            // The seed is fixed at 1, so a sketch depends only on kind and rounded length.
            sketch = sketches[key] = KwDockLanternShape.Mesh(spec.Kind, length, 1, KwDockLanternPiece.Prefab + "_sketch");
        }
        post.GetComponent<MeshFilter>().sharedMesh = sketch;
        var material = KwPreview.Glass(KwPierLooks.Of(spec.Kind));
        if (material != null) {
            post.GetComponent<MeshRenderer>().sharedMaterial = material;
        }
    }

    /// <summary>
    /// The post's transform under the root, or null.
    /// </summary>
    private static Transform Post(Transform root)
    {
        // Inactive children are searched too.
        return root.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(m => m.name == "bs_lantern_post")?.transform;
    }

    /// <summary>
    /// The latest key and mesh drawn into the ghost, so consecutive frames with the same spec reuse it.
    /// </summary>
    private static (string, Mesh) ghost;
}
