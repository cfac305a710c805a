/*
 * Forwards use and hover text from every collider under a fitting to the nearest ancestor that
 * handles them, so the whole contraption answers wherever it is hit.
 */
using UnityEngine;

namespace Broadside {
    // Hover text and use that belong to the whole contraption, wherever the collider is.
    public sealed class KwHoverForward : MonoBehaviour, Interactable, Hoverable {
        private Interactable use;
        private Hoverable hover;

        /// <summary>
        /// Inactive colliders are included; any collider that already has its own Hoverable is
        /// skipped.
        /// </summary>
        public static void OnColliders(Transform fitting) {
            foreach (var c in fitting.GetComponentsInChildren<Collider>(true))
                if (c.GetComponent<Hoverable>() == null) c.gameObject.AddComponent<KwHoverForward>();
        }

        Interactable Use => use ?? (use = Up<Interactable>());
        Hoverable Hover => hover ?? (hover = Up<Hoverable>());
        /// <summary>
        /// The search starts at the parent, not this object. A miss isn't cached, so each later
        /// call searches again.
        /// </summary>
        T Up<T>() where T : class {
            for (var t = transform.parent; t != null; t = t.parent) {
                var x = t.GetComponent<T>();
                if (x != null) return x;
            }
            return null;
        }

        public bool Interact(Humanoid user, bool hold, bool alt) { return Use != null && Use.Interact(user, hold, alt); }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return Use != null && Use.UseItem(user, item); }
        public string GetHoverText() { return Hover == null ? "" : Hover.GetHoverText(); }
        public string GetHoverName() { return Hover == null ? "" : Hover.GetHoverName(); }
        public float GetHoverOffset() { return Hover == null ? 0 : Hover.GetHoverOffset(); }
    }
}
