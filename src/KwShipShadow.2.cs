/*
 * Builds one shadow-only mesh for a built hull out of unit cubes, one for each box collider and
 * for each mast pole and square yard, then switches shadow casting off on every visual renderer.
 * All boxes are expressed in the visual root's local space, so the caster can be parented there
 * with no offset. The cube mesh is taken once from a Unity primitive and reused for every box.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside
{
    /// <summary>
    /// Gives a built hull one shadow caster made of boxes: one for each collider box and for each mast and square yard.
    /// The visual meshes themselves stop casting shadows.
    /// </summary>
    public static class KwShipShadow
    {
        private static Mesh cube;

        public static void Add(Transform ship, KwBlueprint blueprint)
        {
            var visual = ship.Find("ship/visual");
            var colliders = ship.Find("ship/colliders");
            var material = visual.GetComponentInChildren<MeshRenderer>()?.sharedMaterial;
            // Without any mesh material under the visual root, the ship is left exactly as it was,
            // renderers included.
            if (material == null)
            {
                return;
            }

            var boxes = new List<CombineInstance>();
            var into = visual.worldToLocalMatrix;
            foreach (var box in colliders.GetComponentsInChildren<BoxCollider>())
            {
                // The collider's own transform and then its centre and size stretch the unit cube
                // over the box, all brought into the visual root's space.
                boxes.Add(Box(into * box.transform.localToWorldMatrix * Matrix4x4.TRS(box.center, Quaternion.identity, box.size)));
            }

            // Blueprint positions are in the ship root's frame, so they are carried into the
            // visual root's space first.
            Masts(blueprint, into * ship.localToWorldMatrix, boxes);
            foreach (var renderer in visual.GetComponentsInChildren<MeshRenderer>())
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }

            Caster(visual, material, boxes);
        }

        /// <summary>
        /// A box for each mast's pole and one for each of its square yards.
        /// </summary>
        private static void Masts(KwBlueprint blueprint, Matrix4x4 frame, List<CombineInstance> boxes)
        {
            foreach (var piece in blueprint.Pieces)
            {
                // Only KW_gen_sail pieces whose saved spec parses produce boxes.
                if (piece.Prefab != "KW_gen_sail" || !KwMastSpec.TryParse(KwShipParts.Saved(piece), out var spec))
                {
                    continue;
                }

                var at = frame * Matrix4x4.TRS(piece.Position, piece.Rotation, Vector3.one);
                var radius = KwSailLayout.RadiusOf(spec.Mast);
                // The pole box rises from the piece's origin to spec.Mast, centred halfway up, and
                // is twice the mast radius wide on both sides.
                boxes.Add(Box(at * Matrix4x4.TRS(new Vector3(0f, spec.Mast / 2f, 0f), Quaternion.identity, new Vector3(2f * radius, spec.Mast, 2f * radius))));
                foreach (var sail in KwSailLayout.Of(spec))
                {
                    if (sail.Square)
                    {
                        // Each square yard is a box sail.Width long and twice the spar thick,
                        // placed at the yard's position after mapping into Unity axes.
                        boxes.Add(Box(at * Matrix4x4.TRS(KwMesh.ToUnity(new Vector3(sail.YardX, 0f, sail.At)), Quaternion.identity, new Vector3(sail.Width, 2f * sail.Spar, 2f * sail.Spar))));
                    }
                }
            }
        }

        private static CombineInstance Box(Matrix4x4 at)
        {
            return new CombineInstance { mesh = Cube(), transform = at };
        }

        private static void Caster(Transform visual, Material material, List<CombineInstance> boxes)
        {
            // 32-bit indices allow more than 65535 vertices, which at 24 vertices per cube means
            // more than 2730 boxes.
            var mesh = new Mesh { name = "KW_ship_shadow", indexFormat = IndexFormat.UInt32 };
            // All boxes merge into one submesh using their matrices, so a single renderer draws
            // the whole shadow.
            mesh.CombineMeshes(boxes.ToArray(), true, true);
            var shadow = new GameObject("shadow") { layer = visual.gameObject.layer };
            shadow.transform.SetParent(visual, false);
            shadow.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = shadow.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // The caster is never drawn, only used for shadows, so the shared material never shows
            // on it.
            renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            shadow.AddComponent<KwMeshOwner>();
        }

        private static Mesh Cube()
        {
            if (cube != null)
            {
                return cube;
            }

            var primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube = primitive.GetComponent<MeshFilter>().sharedMesh;
            // The primitive's mesh is kept in cube while the temporary GameObject is destroyed.
            Object.Destroy(primitive);
            return cube;
        }
    }
}
