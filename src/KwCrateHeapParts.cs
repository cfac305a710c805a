/*
 * Collects the mesh, materials, root-relative matrix, layer and shadow mode of each visible
 * renderer of a dropped item, and measures the item's horizontal footprint and height. KwCrateHeap
 * uses both to build and space its copies.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside
{
    public static class KwCrateHeapParts
    {
        public static List<(Mesh, Material[], Matrix4x4, int, ShadowCastingMode)> Read(ItemDrop drop)
        {
            var parts = new List<(Mesh, Material[], Matrix4x4, int, ShadowCastingMode)>();
            // With no LODGroup, near is null and every renderer passes the filter.
            HashSet<Renderer> near = Nearest(drop.GetComponentInChildren<LODGroup>());
            // Multiplying by the root's inverse matrix stores each part relative to the item, so
            // it can be reapplied at any pose.
            Matrix4x4 spot = drop.transform.worldToLocalMatrix;
            foreach (MeshRenderer renderer in drop.GetComponentsInChildren<MeshRenderer>())
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                // Disabled or inactive renderers, heap copies and renderers without a mesh are
                // left out.
                if (renderer.enabled && renderer.gameObject.activeInHierarchy && renderer.name != "kwc_heap"
                    && filter != null && filter.sharedMesh != null && (near == null || near.Contains(renderer)))
                {
                    parts.Add((filter.sharedMesh, renderer.sharedMaterials,
                        spot * renderer.transform.localToWorldMatrix, renderer.gameObject.layer,
                        renderer.shadowCastingMode));
                }
            }
            return parts;
        }

        // Рендереры ближнего LOD'а: копии строятся только из самого подробного
        // уровня, а не из всех уровней сразу.
        private static HashSet<Renderer> Nearest(LODGroup group)
        {
            LOD[] lods = group != null ? group.GetLODs() : null;
            // In a Unity LODGroup, lods[0] is the most detailed level.
            return lods == null || lods.Length == 0 ? null : new HashSet<Renderer>(lods[0].renderers);
        }

        public static (Vector3, float, float) Measure(GameObject drop)
        {
            Bounds? whole = null;
            foreach (MeshRenderer renderer in drop.GetComponentsInChildren<MeshRenderer>())
            {
                if (renderer.name == "kwc_heap" || !renderer.enabled) { continue; }
                Bounds box = renderer.bounds;
                // This grows a world-space box that covers every counted renderer.
                if (whole != null) { box.Encapsulate(whole.Value); }
                whole = box;
            }
            // With no renderer counted, a 0.3 m cube is assumed.
            Vector3 size = whole != null ? whole.Value.size : Vector3.one * 0.3f;
            // across is the world axis of the smaller horizontal extent. For example, size (0.6,
            // 0.2, 0.4) gives forward, a width of 0.4 and a height of 0.2, floored at 0.05 and
            // 0.03.
            Vector3 across = size.x <= size.z ? Vector3.right : Vector3.forward;
            return (across, Mathf.Max(0.05f, Mathf.Min(size.x, size.z)), Mathf.Max(0.03f, size.y));
        }
    }
}
