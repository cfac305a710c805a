/*
 * Keeps a single preview object, created on first use, that can be placed in world space (Show) or
 * under a parent (ShowOn). Both paths go through Fill, which rebuilds the child parts only when
 * the caller's key changes; otherwise it just moves and re-activates what is already there. Hide
 * deactivates the object and resets the key. Each part holds a mesh baked by KwSailGhost, and
 * Empty destroys those meshes along with the parts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // One preview sail, reused for every plan.
    public static class KwSailPreview
    {
        /// <summary>
        /// Created by Holder and kept between calls; Hide deactivates it but does not destroy it.
        /// </summary>
        private static GameObject shown;
        /// <summary>
        /// Key of the parts now built; Fill compares the caller's key with it to decide whether to
        /// rebuild.
        /// </summary>
        private static string key = "";

        public static void Show(string next, Vector3 position, Quaternion turn,
            Func<List<(Mesh, Material, Matrix4x4)>> build)
        {
            var h = Holder();
            // Detaches from a former ShowOn parent; the pose set just after overrides the kept
            // world pose.
            if (h.transform.parent != null)
                h.transform.SetParent(null, true);
            h.transform.SetPositionAndRotation(position, turn);
            Fill(h, next, build);
        }

        public static void ShowOn(Transform parent, string next, Vector3 position, Quaternion turn,
            Func<List<(Mesh, Material, Matrix4x4)>> build)
        {
            var h = Holder();
            // Reparents without keeping the world pose, because the local pose is set next.
            if (h.transform.parent != parent)
                h.transform.SetParent(parent, false);
            h.transform.SetLocalPositionAndRotation(position, turn);
            Fill(h, next, build);
        }

        private static void Fill(GameObject holder, string next, Func<List<(Mesh, Material, Matrix4x4)>> build)
        {
            holder.SetActive(true);
            // A matching key skips the rebuild, so build is not called and only the pose changes.
            if (next == key)
                return;
            key = next;
            Empty(holder.transform);
            foreach (var (m, look, at) in build())
                Part(holder.transform, KwSailGhost.Baked(m, at), look);
        }

        public static void Hide()
        {
            if (shown != null && shown.activeSelf)
                shown.SetActive(false);
            // After this, a Fill with the key shown before rebuilds the parts.
            key = "";
        }

        private static GameObject Holder()
        {
            if (shown == null)
                shown = new GameObject("KwSailPreview");
            return shown;
        }

        private static void Part(Transform holder, Mesh mesh, Material look)
        {
            var part = new GameObject("cloth");
            part.transform.SetParent(holder, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var m = part.AddComponent<MeshRenderer>();
            m.sharedMaterial = KwSailLooks.Glass(look);
            m.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            m.receiveShadows = false;
        }

        // Throws away the old shape without touching the material.
        private static void Empty(Transform holder)
        {
            // Walks backwards because each part is detached, which shrinks childCount as the loop
            // runs.
            for (int i = holder.childCount - 1; i >= 0; i--)
            {
                var part = holder.GetChild(i).gameObject;
                var filter = part.GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null)
                    UnityEngine.Object.Destroy(filter.sharedMesh);
                // Detached at once, since Destroy waits until the end of the frame and the new
                // parts are added in this frame.
                part.transform.SetParent(null);
                UnityEngine.Object.Destroy(part);
            }
        }
    }
}
