using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside;

/// Gives a launched hull one shadow-casting mesh of its own, a unit cube per box collider, per sail mast
/// and per square sail's yard, and turns shadow casting off on the hull's own models. The caster shares
/// the hull's material.
public static class KwShipShadow {
    /// <summary>
    /// One unit cube shared by every caster for the session.
    /// </summary>
    private static Mesh cube;

    /// Hides the hull's own models from shadows and draws the shadow volume in their place.
    public static void Add(Transform ship, KwBlueprint blueprint) {
        Transform visuals = ship.Find("ship/visual");
        Transform bodies = ship.Find("ship/colliders");
        Material material = visuals.GetComponentInChildren<MeshRenderer>()?.sharedMaterial;
        // Without a mesh renderer under visuals nothing changes, and the hull keeps its own
        // shadows.
        if (material == null) return;
        List<CombineInstance> boxes = [];
        // Every box is written in the visuals' frame, because the caster is parented there.
        Matrix4x4 toModel = visuals.worldToLocalMatrix;
        // A unit cube scaled by size and moved to center matches each collider.
        foreach (BoxCollider box in bodies.GetComponentsInChildren<BoxCollider>())
            boxes.Add(Box(toModel * box.transform.localToWorldMatrix *
                Matrix4x4.TRS(box.center, Quaternion.identity, box.size)));
        // Piece positions are taken in the ship's own frame, so each mast goes from ship to world
        // to visuals.
        Masts(blueprint, toModel * ship.localToWorldMatrix, boxes);
        foreach (MeshRenderer renderer in visuals.GetComponentsInChildren<MeshRenderer>())
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        Caster(visuals, material, boxes);
    }

    /// One box per sail mast, as tall as the mast and as wide as its radius gives, and one per square
    /// sail's yard.
    private static void Masts(KwBlueprint blueprint, Matrix4x4 toModel, List<CombineInstance> boxes) {
        foreach (KwBpPiece piece in blueprint.Pieces) {
            // Only KW_gen_sail pieces with a readable spec add boxes.
            if (piece.Prefab != "KW_gen_sail" || !KwMastSpec.TryParse(KwShipParts.Saved(piece), out KwMastSpec spec)) continue;
            Matrix4x4 frame = toModel * Matrix4x4.TRS(piece.Position, piece.Rotation, Vector3.one);
            float radius = KwSailLayout.RadiusOf(spec.Mast);
            // For example, a mast of 10 with radius 0.2 gives a 0.4 × 10 × 0.4 box centred 5 up,
            // so it stands on the piece's origin.
            boxes.Add(Box(frame * Matrix4x4.TRS(new Vector3(0f, spec.Mast / 2f, 0f), Quaternion.identity,
                new Vector3(2f * radius, spec.Mast, 2f * radius))));
            foreach (KwSailLayout sail in KwSailLayout.Of(spec)) {
                if (sail.Square) {
                    // The yard's box is Width long and twice Spar thick, placed after
                    // KwMesh.ToUnity.
                    boxes.Add(Box(frame * Matrix4x4.TRS(KwMesh.ToUnity(new Vector3(sail.YardX, 0f, sail.At)),
                        Quaternion.identity, new Vector3(sail.Width, 2f * sail.Spar, 2f * sail.Spar))));
                }
            }
        }
    }

    private static CombineInstance Box(Matrix4x4 at) => new() { mesh = Cube(), transform = at };

    private static void Caster(Transform visual, Material material, List<CombineInstance> boxes) {
        Mesh merged = new() { name = "KW_ship_shadow" };
        // 32-bit indices, since more than about 2,730 cubes of 24 vertices pass the 16-bit limit.
        merged.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        // One submesh, with each box's matrix applied.
        merged.CombineMeshes([.. boxes], true, true);
        // On the visuals' layer, so it is drawn where they are.
        GameObject caster = new("shadow") { layer = visual.gameObject.layer };
        caster.transform.SetParent(visual, false);
        caster.AddComponent<MeshFilter>().sharedMesh = merged;
        MeshRenderer renderer = caster.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        // The caster is never seen itself, only its shadow.
        renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        caster.AddComponent<KwMeshOwner>();
    }

    private static Mesh Cube() {
        if (cube != null) return cube;
        GameObject temp = GameObject.CreatePrimitive(PrimitiveType.Cube);
        cube = temp.GetComponent<MeshFilter>().sharedMesh;
        // Only the temporary object goes. Its mesh is kept in cube.
        UnityEngine.Object.Destroy(temp);
        return cube;
    }
}
