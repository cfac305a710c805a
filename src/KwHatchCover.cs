using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A fitted-in hatch: the deck it is placed on opens under it, and it opens
    /// and shuts on use ("E"). Placing or removing one recuts the decks around
    /// it; the leaves follow a shared open state.
    /// </summary>
    public sealed class KwHatchCover : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>Every hatch alive, for finding one by position or by aim.</summary>
        public static readonly List<KwHatchCover> All = new List<KwHatchCover>();

        /// <summary>Whether the hatch is open. A ZDO bool, set by the owner.</summary>
        public const string Key = "kw_hatch_open";
        private const string RpcAsk = "KW_HatchToggle";

        /// <summary>How fast the leaves turn: open or shut in half a second.</summary>
        private const float SwingPerSecond = 2f;

        /// <summary>How far the lids and doors turn: a little over a right
        /// angle, so they rest folded back.</summary>
        private const float OpenAngle = 110f;

        /// <summary>How far around the hatch decks are recut when it comes or goes.</summary>
        private const float Reach = 16f;

        /// <summary>The opening's size, across and along, in metres.</summary>
        public Vector2 Opening = Vector2.one;

        /// <summary>Whether the hatch has two leaves instead of one.</summary>
        public bool Doors;
        private ZNetView view;
        private Transform leaf0;
        private Transform leaf1;
        private float stage;
        private bool listed;
        /// <summary>
        /// Set while a swing runs, so a swing that throws is not tried again every frame.
        /// </summary>
        private bool broken;

        /// <summary>Whether the hatch is open.</summary>
        public bool IsOpen => view != null && view.IsValid()
                                            && view.GetZDO().GetBool(Key);

        /// <summary>The nearest hatch to a point within a range, if any.</summary>
        public static KwHatchCover Nearest(Vector3 point, float range)
        {
            KwHatchCover nearest = null;
            // Starts at the range squared, so only hatches strictly inside the range are found.
            float nearestSqr = range * range;
            foreach (KwHatchCover hatch in All)
            {
                float sqr = (hatch.transform.position - point).sqrMagnitude;
                if (sqr < nearestSqr)
                {
                    nearest = hatch;
                    nearestSqr = sqr;
                }
            }
            return nearest;
        }

        /// <summary>A point of the hatch's own plane, in world space.</summary>
        private Vector3 Kit(float x, float y)
        {
            return transform.TransformPoint(KwMesh.ToUnity(new Vector3(x, y, 0f)));
        }

        /// <summary>The opening's four corners, in world space.</summary>
        public Vector3[] Corners()
        {
            float width = Opening.x / 2f;
            float length = Opening.y / 2f;
            return new[] { Kit(-width, -length), Kit(width, -length),
                Kit(width, length), Kit(-width, length) };
        }

        private void Start()
        {
            PatchGuard.Guard.Run("Broadside hatch", Init);
        }

        private void Init()
        {
            view = GetComponent<ZNetView>();
            leaf0 = transform.Find("leaf0");
            leaf1 = transform.Find("leaf1");
            // The two-door case needs leaf1; without leaf0 there is nothing to turn, so the hatch
            // stays off.
            if (view == null || view.GetZDO() == null || leaf0 == null)
            {
                enabled = false;
                return;
            }

            // A toggle is asked of the owner, who flips the shared state.
            view.Register(RpcAsk, sender =>
                PatchGuard.Guard.Run("Broadside hatch toggle", Flip));

            // The leaves start where the shared state is, so a hatch loaded open does not swing on
            // load.
            stage = IsOpen ? 1f : 0f;
            Pose();
            All.Add(this);
            listed = true;
            // Recut the decks nearby, so one placed at runtime opens its deck too.
            KwGenerated.Recut(transform.position, Reach);
        }

        private void OnDestroy()
        {
            // Only a hatch that went through Init was added or cut the decks, so only it undoes
            // them.
            if (!listed)
            {
                return;
            }
            All.Remove(this);
            // Recut after leaving the list, so the decks close again over the place it was.
            KwGenerated.Recut(transform.position, Reach);
        }

        private void Update()
        {
            // The leaves follow the shared state: a change is picked up on the
            // next frame.
            if (broken)
            {
                return;
            }
            broken = true;
            PatchGuard.Guard.Run("Broadside hatch", Swing);
            broken = false;
        }

        private void Swing()
        {
            float target = IsOpen ? 1f : 0f;
            if (Mathf.Approximately(stage, target))
            {
                return;
            }
            // stage runs 0 to 1 at two per second, so a full swing takes half a second whatever
            // the frame rate.
            stage = Mathf.MoveTowards(stage, target, SwingPerSecond * Time.deltaTime);
            Pose();
        }

        private void Pose()
        {
            // Eased at both ends; at stage 0.5 the leaves are at 55 degrees.
            float angle = Mathf.SmoothStep(0f, OpenAngle, stage);
            // A single lid turns about x, its hinge edge; two doors turn about z, in opposite
            // ways.
            leaf0.localRotation = Doors
                ? Quaternion.Euler(0f, 0f, angle)
                : Quaternion.Euler(-angle, 0f, 0f);
            if (leaf1 != null)
            {
                leaf1.localRotation = Quaternion.Euler(0f, 0f, -angle);
            }
        }

        private void Flip()
        {
            // Only the owner writes the ZDO; a call reaching anyone else changes nothing.
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set(Key, !IsOpen);
            }
        }

        /// <summary>Opens the hatch if it is shut, as for a ladder hung
        /// through it.</summary>
        public void OpenUp()
        {
            if (!IsOpen)
            {
                Ask();
            }
        }

        private void Ask()
        {
            // With no owner the call would reach no one, so the asker takes ownership first.
            if (!view.HasOwner())
            {
                view.ClaimOwnership();
            }
            view.InvokeRPC(RpcAsk);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || view == null || !view.IsValid())
            {
                return false;
            }
            // Only those with access to the ward work a hatch.
            if (PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                Ask();
            }
            // The prompt shows, so the key is taken whether or not it worked.
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetHoverText()
        {
            return Localization.instance.Localize(
                "Hatch\n[<color=yellow><b>$KEY_Use</b></color>] "
                + (IsOpen ? "Shut" : "Open"));
        }

        public string GetHoverName()
        {
            return "Hatch";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
