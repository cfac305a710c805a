using UnityEngine;

namespace Broadside;

/// <summary>
/// Dresses a placed part in the look of the material tier it was built from.
/// </summary>
public static class KwBiomeDress {
    public static void Apply(GameObject part, ZDO zdo, string tool) {
        KwPart? part_id = KwBiomeTiers.PartOf(tool);
        if (part_id.HasValue) {
            Wear(part.transform, KwBiomeLooks.For(part_id.Value, KwBiomeTiers.Of(zdo)));
            return;
        }
        if (tool == "rail") Wear(part.transform, KwRailLooks.Look);
    }

    /// <summary>Uses <paramref name="look"/> on the part's model, unless it is already drawn with it.</summary>
    public static void Wear(Transform piece, Material look) {
        // Assigning sharedMaterial only when it differs leaves a part that already wears the look
        // untouched.
        if (piece.Find("model")?.GetComponent<MeshRenderer>() is MeshRenderer renderer
            && look != null && renderer.sharedMaterial != look) renderer.sharedMaterial = look;
    }
}
