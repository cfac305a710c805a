using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace Broadside
{
    /// <summary>The hold matched to the hull, with Valheim's own building rules left on the deck.</summary>
    ///
    /// <remarks>
    ///     Valheim gathers <c>WearNTear</c> out of the whole <c>ship/visual</c>,
    ///     so a floor there is judged by <c>HaveSupport</c>, a height limit, and
    ///     whether a pitch has crossed its trigger, and is torn down when it
    ///     fails. These boxes are therefore copies of the colliders the
    ///     fittings object carries, gathered by nothing, so a hatch site still
    ///     matches its open hatch piece for piece.
    /// </remarks>
    public static class KwShipItemFloors
    {
        /// <summary>The object the boxes sit under.</summary>
        public const string Name = "item_floors";

        /// <summary>
        ///     Replace whatever a ship or the builder left under the hull with boxes copied from its
        ///     colliders, on the UI layer.
        /// </summary>
        /// <param name="colliders">The colliders to copy, which carry the manifest's own slots.</param>
        public static void Add(Transform colliders)
        {
            Transform root = colliders.parent;
            Transform old = root.Find(Name);
            // A leftover set from an earlier call is replaced rather than added to.
            if (old != null)
            {
                // Destroy only takes effect at the end of the frame, so the old object is renamed
                // first to keep a later root.Find(Name) from picking it up.
                old.name = Name + "_gone"; // the name must be free now, not in a frame
                Object.Destroy(old.gameObject);
            }
            int layer = LayerMask.NameToLayer("UI");
            GameObject holder = new GameObject(Name)
            {
                layer = layer
            };
            // The holder is built while inactive and enabled only once every box is in place, so
            // no collider is live half-built.
            holder.SetActive(false);
            holder.transform.SetParent(root, false);
            holder.transform.SetLocalPositionAndRotation(colliders.localPosition, colliders.localRotation);
            // Only direct children that carry a BoxCollider are copied; any other collider shape
            // is left out.
            foreach (Transform piece in colliders)
            {
                if (piece.TryGetComponent(out BoxCollider box))
                {
                    Copy(holder.transform, piece, box, layer);
                }
            }
            holder.SetActive(true);
        }

        /// <summary>One collider, in the deck frame, taken for the fittings that replaced it.</summary>
        /// <param name="holder">The object this goes under.</param>
        /// <param name="from">The collider it is taken from.</param>
        /// <param name="box">Its own surface, in its own frame.</param>
        /// <param name="layer">The UI layer.</param>
        [SuppressMessage("ReSharper", "Unity.InefficientPropertyAccess",
            Justification = "Unity overrides the null operator on GameObject, defeating ?. propagating it to transform.")]
        private static void Copy(Transform holder, Transform from, BoxCollider box, int layer)
        {
            GameObject copy = new GameObject(from.name)
            {
                layer = layer
            };
            copy.transform.SetParent(holder, false);
            copy.transform.SetLocalPositionAndRotation(from.localPosition, from.localRotation);
            copy.transform.localScale = from.localScale;
            BoxCollider own = copy.AddComponent<BoxCollider>();
            own.center = box.center;
            own.size = box.size;
        }
    }
}
