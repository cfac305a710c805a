/*
 * One spot object per ship is the hover and interact target for all of that ship's holes. Aimed
 * casts the camera's aim against each loaded ship's holes in that ship's own frame. On a hit it
 * moves the spot to the aimed point and stores that hole's id, and hover text and interaction then
 * act on that id. Patching needs a Wooden Repair Kit and asks KwHullPatches to cover the hole; the
 * kit is taken only when the owner's reply reaches Patched.
 */
using System;
using UnityEngine;

namespace Broadside
{
    /// The patch place of one ship: a thing there to be worked on.
    ///
    /// Where: ON the open hole, which is where the eye reads it as being.
    public sealed class KwHullPatchSpot : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Margin is handed to KwHoleAim.Find with each search.
        /// </summary>
        public const float Margin = 0.25f;
        /// <summary>
        /// The blocking ray stops this far short of the hole, so the hull right around the hole
        /// does not count as in the way.
        /// </summary>
        public const float Clear = 1f;
        /// <summary>
        /// Ships whose root is farther than this from the player are skipped; squared lengths are
        /// compared to avoid a square root.
        /// </summary>
        public const float Near = 30f;
        private const string Name = "Hole in the hull";
        /// <summary>
        /// One buffer is shared by every spot, so RaycastNonAlloc reports at most 16 hits.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];

        private KwHullPatches patches;
        private int hole;

        public static KwHullPatchSpot Add(KwHullPatches patches)
        {
            GameObject host = new GameObject("patch_spot")
                { layer = patches.gameObject.layer };
            // As a child of the ship, the spot moves with it between searches.
            host.transform.SetParent(patches.transform, false);
            KwHullPatchSpot spot = host.AddComponent<KwHullPatchSpot>();
            spot.patches = patches;
            return spot;
        }

        /// The spot the face is on, any that is.
        public static KwHullPatchSpot Aimed(Player me)
        {
            Transform eye = GameCamera.instance.transform;
            // The first loaded ship with a hit wins, not the nearest one.
            foreach (KwHullPatches patches in KwHullPatches.Loaded)
            {
                if (patches.Spot == null || patches.Holes.Holes.Count == 0)
                {
                    continue;
                }
                if ((patches.transform.position - me.transform.position).sqrMagnitude
                    > Near * Near)
                {
                    continue;
                }
                if (patches.Spot.Find(me, eye))
                {
                    return patches.Spot;
                }
            }
            return null;
        }

        private bool Find(Player me, Transform eye)
        {
            // The aim in the frame of the ship the holes are cut in.
            Transform root = patches.transform;
            // The eye is brought into the ship's frame, where the holes are stored; along then
            // gives the aimed point as origin + aim * along.
            Vector3 origin = root.InverseTransformPoint(eye.position);
            Vector3 aim = root.InverseTransformDirection(eye.forward).normalized;
            System.Collections.Generic.List<KwHullHole> holes = patches.Holes.Holes;
            float along;
            // A negative index means no hole was hit.
            int at = KwHoleAim.Find(holes, origin, aim, Margin, 50f, out along);
            if (at < 0)
            {
                return false;
            }
            Vector3 world = root.TransformPoint(origin + aim * along);
            // Reach is measured from the player's eye, while the blocking ray starts at the
            // camera.
            if (Vector3.Distance(me.m_eye.position, world) > me.m_maxInteractDistance
                || Blocked(me, eye, along))
            {
                return false;
            }
            // The hole and position change only on success, so a failed search leaves the last
            // values in place.
            hole = holes[at].Id;
            transform.position = world;
            return true;
        }

        /// Anything but the player himself between the eye and a metre short
        /// of the hole stands in the way.
        private static bool Blocked(Player me, Transform eye, float along)
        {
            // With along under Clear the ray length is 0.
            int n = Physics.RaycastNonAlloc(
                eye.position, eye.forward, hits,
                Mathf.Max(0f, along - Clear), me.m_interactMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Rigidbody body = hits[i].collider != null ? hits[i].collider.attachedRigidbody : null;
                // Colliders on the player's own rigidbody are skipped; a collider with no
                // rigidbody always blocks.
                if (hits[i].collider != null
                    && (body == null || body.gameObject != me.gameObject))
                {
                    return true;
                }
            }
            return false;
        }

        public string GetHoverText()
        {
            // A covered hole shows no prompt.
            if (patches.Covers(hole))
            {
                return "Patched hole\nThe hammer's repair at a workbench mends it for good";
            }
            Player me = Player.m_localPlayer;
            if (me == null || KwRepairKit.Count(me) == 0)
            {
                return "Hole in the hull\nA Wooden Repair Kit patches it";
            }
            // Only this text goes through Localize, which fills in the $KEY_Use binding.
            return Localization.instance.Localize(
                "Hole in the hull\n" +
                "[<color=yellow><b>$KEY_Use</b></color>] Patch the hole (Wooden Repair Kit)");
        }

        public string GetHoverName()
        {
            return Name;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held button does nothing; only a press patches.
            return !hold && Patch(user);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // The item is matched on its shared name alone.
            return item.m_shared.m_name == "Wooden Repair Kit" && Patch(user);
        }

        private bool Patch(Humanoid user)
        {
            // Only the local player can patch, and never an already covered hole.
            if (user != (Humanoid)Player.m_localPlayer || patches.Covers(hole))
            {
                return false;
            }
            Player me = (Player)user;
            if (KwRepairKit.Count(me) == 0)
            {
                me.Message(MessageHud.MessageType.Center,
                    "A Wooden Repair Kit patches the hole (made at a workbench)");
                return false;
            }
            // True means only that the request was sent; Ask returns false inside its one-second
            // gate or with no valid view.
            return patches.Ask(hole);
        }

        /// <summary>
        /// Runs on the asking client when PatchedRpc comes back; the message shows only if Take
        /// reports a kit taken.
        /// </summary>
        public static void Patched(int id)
        {
            Player me = Player.m_localPlayer;
            if (me != null && KwRepairKit.Take(me))
            {
                me.Message(MessageHud.MessageType.TopLeft,
                    "Hole patched: the sea comes in no more there, until the hammer mends it");
            }
        }
    }
}
