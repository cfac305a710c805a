/*
 * Builds the board that hides one patched hull hole. It creates a mount under the ship's visual at
 * the hole's centre, set a little out along the hole's normal and turned to face along it. Under
 * the mount it uses the repair-kit patch model if there is one and it can be measured, scaled so
 * its larger face spans twice the reach. Otherwise it generates a board mesh seeded by the hole
 * id. Measure, Out and Turned all work on bounding-box corners through Corners, and ship materials
 * go on the whole mount last.
 */
using UnityEngine;

namespace Broadside
{
    public static class KwHullPatchBoard
    {
        /// <summary>
        /// Distance the mount sits out along the hole's normal, in the visual's local units.
        /// </summary>
        public const float Stand = 0.012f;
        /// <summary>
        /// Margin passed to Reach, so the boards run past the hole's grown outline by this much on
        /// every side.
        /// </summary>
        public const float Overlap = 0.07f;

        public static GameObject Make(Transform visual, KwHullHole hole, float covering)
        {
            KwHoleShape o = KwHoleShape.Of(hole);
            // The hole's shape is grown to at least the covering radius, and Overlap is added;
            // both board paths then span 2 * reach across the mount's X/Y.
            float reach = KwHullPatchText.Reach(hole, covering, Overlap);
            GameObject mount = new GameObject("hull_patch") { layer = visual.gameObject.layer };
            mount.transform.SetParent(visual, false);
            // LookRotation points the mount's +Z along the hole normal, so child geometry lies
            // across the hole in X/Y with Z outward; both board paths are laid out in that frame.
            mount.transform.SetLocalPositionAndRotation(
                o.Centre + o.Normal * Stand,
                Quaternion.LookRotation(o.Normal, o.Up));

            GameObject model = KwRepairKitLook.PatchModel();
            // Workshop runs only when there is a model; no model, or a model with no measurable
            // mesh, falls through to the generated boards.
            if (model == null || !Workshop(mount.transform, model, reach))
            {
                // Seeding with the hole id gives a given hole the same board layout each time it
                // is rebuilt.
                Generated(mount.transform, reach, hole.Id);
            }
            KwShipMaterials.Apply(mount.transform);
            return mount;
        }

        private static void Generated(Transform board, float reach, int seed)
        {
            GameObject look = new GameObject("look") { layer = board.gameObject.layer };
            look.transform.SetParent(board, false);
            look.AddComponent<MeshFilter>().sharedMesh = KwHullPatchMesh.Boards(reach, seed);
            MeshRenderer r = look.AddComponent<MeshRenderer>();
            // With no planks material the generated board keeps the renderer's default material.
            if (KwPrefabs.Planks != null)
            {
                r.sharedMaterial = KwPrefabs.Planks;
            }
        }

        private static bool Workshop(Transform board, GameObject model, float reach)
        {
            Bounds? measured = Measure(model);
            if (measured == null)
            {
                return false;
            }

            // The model's thinnest edge stands off the hull: the big board face sits
            // over the gap, right against the cut edges.
            Quaternion turn = Out(measured.Value.size);
            Bounds fitted = Turned(measured.Value, turn);
            // The larger of the fitted X and Y extents is scaled to 2 * reach; e.g. reach 0.5 and
            // a turned model 0.25 wide by 0.1 high gives 1 / 0.25 = 4. The 0.01 floor stops a flat
            // model dividing by zero.
            float scale = 2f * reach / Mathf.Max(0.01f, Mathf.Max(fitted.size.x, fitted.size.y));

            GameObject look = Object.Instantiate(model, board, false);
            look.name = "look";
            // Passing true includes inactive children, so every part of the copy takes the board's
            // layer.
            foreach (Transform t in look.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = board.gameObject.layer;
            }
            look.transform.localRotation = turn;
            look.transform.localScale = Vector3.one * scale;
            // Rotation and scale act about the copy's origin, so subtracting the scaled fitted
            // centre in X/Y and the fitted minimum Z centres the model on the mount, with its back
            // face on the mount plane.
            look.transform.localPosition = -new Vector3(
                fitted.center.x, fitted.center.y, fitted.min.z) * scale;

            if (KwPrefabs.Planks != null)
            {
                KwRepairKitLook.Dress(look, KwPrefabs.Planks);
            }
            return true;
        }

        /// The model's own vertices in its own frame, from the meshes as drawn,
        /// children and all: measured once, before anything is scaled or moved.
        public static Bounds? Measure(GameObject model)
        {
            Bounds bounds = new Bounds();
            bool any = false;
            // Each mesh is mapped into the model root's own frame, so the root's placement does
            // not affect the result.
            Matrix4x4 here = model.transform.worldToLocalMatrix;
            foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null)
                {
                    continue;
                }
                Matrix4x4 map = here * mf.transform.localToWorldMatrix;
                // The corners of each mesh's local bounds are used rather than its vertices; for a
                // rotated child the box can come out larger than a tight fit, never smaller.
                foreach (Vector3 corner in Corners(mf.sharedMesh.bounds))
                {
                    Vector3 p = map.MultiplyPoint3x4(corner);
                    if (!any)
                    {
                        // The first point seeds the box, since a default Bounds would otherwise
                        // pull in the origin.
                        bounds = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    bounds.Encapsulate(p);
                }
            }
            return any ? new Bounds?(bounds) : null;
        }

        /// The turn that puts the thinnest side out: flat on the wall it sits
        /// proud by that thickness, the pair of big faces cover the gap.
        public static Quaternion Out(Vector3 size)
        {
            // Z is kept when it is already the thinnest; ties go to Z.
            if (size.z <= size.x && size.z <= size.y)
            {
                return Quaternion.identity;
            }
            // Otherwise the thinner of X and Y is turned onto +Z; e.g. size (1, 0.05, 0.4) turns Y
            // forward.
            return size.y <= size.x
                ? Quaternion.FromToRotation(Vector3.up, Vector3.forward)
                : Quaternion.FromToRotation(Vector3.right, Vector3.forward);
        }

        private static Bounds Turned(Bounds bounds, Quaternion turn)
        {
            // The corners are rotated and re-boxed, because turning a box changes which axes its
            // extents fall on.
            Bounds rotated = new Bounds(turn * bounds.center, Vector3.zero);
            foreach (Vector3 corner in Corners(bounds))
            {
                rotated.Encapsulate(turn * corner);
            }
            return rotated;
        }

        private static System.Collections.Generic.IEnumerable<Vector3> Corners(Bounds b)
        {
            // Bit 0 of i picks the X side, bit 1 the Y side and bit 2 the Z side; i = 5 (binary
            // 101) gives (max.x, min.y, max.z).
            for (int i = 0; i < 8; i++)
            {
                yield return new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z);
            }
        }
    }
}
