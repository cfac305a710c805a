using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside {

    /// One copy of the chosen style's part on the floating ghost, rebuilt only when the name or

    /// the form changes: every frame the player turns the wheel or types would otherwise be a

    /// fresh mesh on the GPU's doorstep. The caller brings the meshes and their materials rather

    /// than the style's own part, whose own type differs for each carved part.

    public static class KwLookPreview {
        static readonly List<Mesh> meshes = [];
        static string key = "";
        static GameObject shown;

        public static void Show(string next, Vector3 position, Quaternion turn,
            Func<List<(Material, Mesh)>> looks) {
            // A null shown also forces a rebuild, so a preview destroyed elsewhere is rebuilt even
            // under the same key.
            if (next != key || shown == null) {
                Hide();
                key = next;
                shown = new GameObject("KwLookPreview");
                // looks is called only on a rebuild, so the meshes it makes are only made when the
                // key changes.
                foreach ((Material material, Mesh mesh) in looks()) {
                    Part(material, mesh);
                }
            }
            shown.transform.SetPositionAndRotation(position, turn);
        }

        public static void Hide() {
            key = "";
            if (shown != null) {
                // Destroy is deferred to the end of the frame, and shown is cleared at once so
                // Show never reuses it.
                UnityEngine.Object.Destroy(shown);
            }
            shown = null;
            // The preview takes ownership of every mesh it was given and destroys them here; a
            // caller must not pass meshes it shares elsewhere.
            foreach (Mesh mesh in meshes) {
                if (mesh != null) {
                    UnityEngine.Object.Destroy(mesh);
                }
            }
            meshes.Clear();
        }

        static void Part(Material material, Mesh mesh) {
            meshes.Add(mesh);
            GameObject part = new("look");
            // false keeps the part's local placement at zero, so it sits exactly on the ghost's
            // transform.
            part.transform.SetParent(shown.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
    }
}
