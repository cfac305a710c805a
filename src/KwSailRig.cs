/*
 * Drives a networked mast piece whose hoist step, from 0 to Full, is saved in its ZDO under Key.
 * Start reads the mast spec from the ZDO, builds the sail layouts and registers the hoist RPC.
 * Interact sends a step of +1 or -1, and Step applies it only on the owner. Each Update runs
 * Retie, which draws the fixed ropes once rigAt has passed, and then Fold, which eases stage
 * toward Drive and poses each cloth child. The static All list lets Rerig and Loaded reach every
 * started sail.
 */
using System;
using System.Collections.Generic;
using PatchGuard;
using UnityEngine;

namespace Broadside
{
    // A mast's sails: rigged once, folded to follow the hoist, and raised or lowered a step at a
    // time with use.
    public sealed class KwSailRig : MonoBehaviour, Hoverable, Interactable
    {
        public const string Key = "kw_sail_hoist";
        private const string RpcAsk = "KW_SailHoist";
        /// <summary>
        /// Stage change per second, so going from furled to fully raised takes about 1.43 s.
        /// </summary>
        private const float PerSecond = 0.7f;
        private const int Full = 3;
        private const float SettleFor = 4f;
        /// <summary>
        /// Steps and Shares are both indexed by Hoist; for example Hoist 2 gives "half raised" and
        /// a Drive of 0.5.
        /// </summary>
        private static readonly string[] Steps = { "furled", "a quarter raised", "half raised", "fully raised" };
        private static readonly float[] Shares = { 0f, 0.25f, 0.5f, 1f };
        private static readonly List<KwSailRig> All = new List<KwSailRig>();
        private ZNetView view;
        private Transform[] cloths = Array.Empty<Transform>();
        private List<KwSailLayout> sails;
        /// <summary>
        /// Time at which the ropes are redrawn; 0 means no redraw is waiting.
        /// </summary>
        private float rigAt;
        /// <summary>
        /// Share now shown, eased toward Drive; it differs from Drive while the sail is moving.
        /// </summary>
        private float stage = 1f;
        /// <summary>
        /// When false, Fold poses the cloths again even if stage has not moved.
        /// </summary>
        private bool posed;
        /// <summary>
        /// Set around the guarded call; while it stays true, Update returns at once.
        /// </summary>
        private bool broken;

        // Has every sail near the point draw its ropes again.
        public static void Rerig(Vector3 point, float reach)
        {
            // Compares squared distances, so a reach of 5 takes in sails closer than 25 squared
            // units.
            foreach (var sail in All)
                if (sail != null && (sail.transform.position - point).sqrMagnitude < reach * reach)
                    sail.rigAt = Time.time;
        }

        // Every sail that is loaded.
        public static IReadOnlyList<KwSailRig> Loaded => All;
        public KwMastSpec Spec { get; private set; }

        /// <summary>
        /// Without a valid view this reports Full; a saved value such as 5 is clamped to 3.
        /// </summary>
        public int Hoist => view != null && view.IsValid()
            ? Mathf.Clamp(view.GetZDO().GetInt(Key, Full), 0, Full) : Full;

        // The share of its drive the sail gives at the current hoist.
        public float Drive => Shares[Hoist];

        private void Start()
        {
            view = GetComponent<ZNetView>();
            // Disabled sails never join All and do not run Update.
            if (view == null || view.GetZDO() == null)
            {
                enabled = false;
                return;
            }
            view.Register<int>(RpcAsk, (_, step) =>
                PatchGuard.Guard.Run("Broadside sail hoist", () => Step(step)));
            // If the spec does not parse, sails stays null, so Retie and Fold do nothing and the
            // hover text says "Sail".
            if (KwMastSpec.TryParse(view.GetZDO().GetString("kw_span", ""), out var mast))
            {
                Spec = mast;
                sails = KwSailLayout.Of(mast);
                cloths = new Transform[mast.Sails.Count];
            }
            // Starts at the saved hoist so a sail that has just loaded does not animate.
            stage = Drive;
            // The first ropes wait SettleFor seconds after Start.
            rigAt = Time.time + SettleFor;
            All.Add(this);
        }

        private void OnDestroy() => All.Remove(this);

        // The ropes, drawn once the piece has had time to settle.
        private void Retie()
        {
            if (rigAt <= 0f || Time.time < rigAt || sails == null)
                return;
            rigAt = 0f;
            KwSailRigging.Rig(transform, sails, KwSailCloth.Rope);
            // The cloths are posed again around the new ropes.
            posed = false;
        }

        private void Update()
        {
            if (broken)
                return;
            broken = true;
            PatchGuard.Guard.Run("Broadside sail", r =>
            {
                r.Retie();
                r.Fold();
            }, this);
            broken = false;
        }

        private void Fold()
        {
            if (sails == null || !Found())
                return;
            var wanted = Drive;
            // Returns early only when the cloths are already posed at the target share.
            if (posed && Mathf.Approximately(stage, wanted))
                return;
            posed = true;
            // From 0.25 toward 1 with a frame of 0.02 s, stage advances 0.014; SmoothStep then
            // eases the pose near both ends.
            stage = Mathf.MoveTowards(stage, wanted, PerSecond * Time.deltaTime);
            for (int i = 0; i < cloths.Length; i++)
                KwSailDress.Hoisted(transform, cloths[i], sails, i, Mathf.SmoothStep(0f, 1f, stage));
        }

        private bool Found()
        {
            // Looks up missing cloth children by name, and a lookup clears posed. It stops at the
            // first cloth still missing, so Fold waits until all of them exist.
            for (int i = 0; i < cloths.Length; i++)
            {
                if (cloths[i] != null)
                    continue;
                cloths[i] = transform.Find(KwSailDress.Cloth(i));
                posed = false;
                if (cloths[i] == null)
                    return false;
            }
            return true;
        }

        // Only the owner changes the saved hoist.
        private void Step(int step)
        {
            // Non-owners ignore the request; from Hoist 3, a step of +1 stays at 3.
            if (view != null && view.IsValid() && view.IsOwner())
                view.GetZDO().Set(Key, Mathf.Clamp(Hoist + step, 0, Full));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || view == null || !view.IsValid())
                return false;
            // A sail inside a ward that denies access is left as it is.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
                return true;
            // Takes ownership when nobody holds it, so someone is there to apply the step.
            if (!view.HasOwner())
                view.ClaimOwnership();
            view.InvokeRPC(RpcAsk, alt ? -1 : 1);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverText()
        {
            // One sail is a sail, so it keeps its own name.  It is a mast only once there are two
            // of them.
            var one = sails == null || sails.Count == 1;
            // Three sails at Hoist 1 read "Mast, 3 sails (a quarter raised)".
            var to = one ? "Sail" : $"Mast, {sails.Count} sails";
            var what = one ? "it" : "them";
            return Localization.instance.Localize(to + " (" + Steps[Hoist]
                + ")\n[<color=yellow><b>$KEY_Use</b></color>] Raise " + what + " a step"
                + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Lower " + what + " a step");
        }

        public string GetHoverName() => sails == null || sails.Count == 1 ? "Sail" : "Mast";
        public float GetHoverOffset() => 0f;
    }
}
