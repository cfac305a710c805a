using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Broadside
{
    /// <summary>The shield hooks on a rail: one hook per spot that
    /// fits, each with its own hoverable, carrying one shield.
    /// <para>Hooks are derived from the saved layout rather than built
    /// fixed (see <see cref="KwShieldSlots"/>).</para>
    /// <para>The save ownership of <see cref="KwShieldRack"/> applies:
    /// a hook is changed by the save's owner, and a change asked for
    /// away from it first asks the owner to hand the save over. When
    /// the rail is destroyed, its hung shields are dropped.</para>
    /// </summary>
    public sealed class KwRailShields : KwShieldRack
    {
        /// <summary>
        /// The RPC name through which a non-owner asks the current owner to hand the save over.
        /// </summary>
        private const string AskOwner = "KW_ShieldOwn";

        /// <summary>
        /// Seconds a pending action waits for ownership before the player is told the railing is
        /// busy.
        /// </summary>
        private const float Wait = 2f;

        /// <summary>
        /// Reuses the component if one is already there, so laying the rail out again rebuilds its
        /// hooks instead of stacking racks.
        /// </summary>
        public static void Fit(GameObject part, string saved)
        {
            (part.GetComponent<KwRailShields>()
                ?? part.AddComponent<KwRailShields>()).Lay(saved);
        }

        private void Lay(string saved)
        {
            // Without a view and its save there is nothing to read or write, so no hooks are
            // built.
            if (View == null) View = GetComponent<ZNetView>();
            if (View == null || View.GetZDO() == null) return;
            Join();
            // Old hooks go first so slot numbers restart at 0 and match the order KwShieldSlots
            // gives.
            ClearSlots();
            foreach (KwShieldSlot at in KwShieldSlots.Of(saved))
                AddSlot(transform, at.At, at.Turn);
            // Forces a redraw, because the hooks were just rebuilt and the shields need to hang on
            // the new ones.
            Refresh();
        }

        /// <summary>Registers the ownership handoff and the drop on
        /// destruction, and starts polling the save. Runs once per
        /// rail.</summary>
        private void Join()
        {
            if (joined) return;
            // The RPC and the destroy handler must be registered only once, or a relay would hand
            // over or drop twice.
            joined = true;
            // Update only runs while an action is pending.
            enabled = false;
            View.Register(AskOwner, (long sender) => PatchGuard.Guard.Run(
                "Broadside shield hook owner", () => HandOver(sender)));
            // Hung shields drop when the rail is destroyed.
            WearNTear wear = GetComponent<WearNTear>();
            if (wear != null) wear.m_onDestroyed += () => KwShipBody.Step(
                "Broadside shields dropped", DropAll);
            StartPolling();
        }

        /// <summary>Hands the save over to whoever asked, if it is
        /// ours.</summary>
        private void HandOver(long sender)
        {
            if (View != null && View.IsValid() && View.IsOwner())
                View.GetZDO().SetOwner(sender);
        }

        protected override void Hang(Player player, int slot, ItemDrop.ItemData shield)
        {
            // A new request replaces any pending one; only the latest action is carried out.
            Begin(true, slot, shield);
        }

        protected override void Take(Player player, int slot)
        {
            Begin(false, slot, null);
        }

        /// <summary>Remembers what the player did and claims the save
        /// if it is not ours. The action is carried out once the save
        /// is ours; if that has not happened after
        /// <see cref="Wait"/> seconds, the player is told so.</summary>
        private void Begin(bool hang, int slot, ItemDrop.ItemData item)
        {
            pending = ValueTuple.Create(hang, slot, item, Time.time + Wait);
            if (!View.IsOwner())
            {
                // An unowned save is claimed directly; an owned one needs the owner to answer the
                // RPC.
                if (!View.HasOwner()) View.ClaimOwnership();
                else View.InvokeRPC(AskOwner);
            }
            enabled = true;
        }

        private void Update()
        {
            if (!pending.HasValue || View == null || !View.IsValid())
            {
                enabled = false;
                return;
            }
            // The owner check comes first, so a handover that arrives late but before the timeout
            // still goes through.
            if (View.IsOwner())
                PatchGuard.Guard.Run("Broadside shield hook", Finish);
            else if (Time.time > pending.Value.Item4)
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "The railing is busy: try again");
            else return;
            // Reached on finishing or timing out; the pending action is cleared either way.
            pending = null;
            enabled = false;
        }

        /// <summary>A shield is hung only if it is still in the
        /// inventory and the slot is still free; it is then saved on
        /// the hook, unequipped and taken out of the inventory. A
        /// shield is taken only if the hook still holds one that can
        /// be read back; it then leaves the save and goes to the
        /// player.</summary>
        private void Finish()
        {
            Player player = Player.m_localPlayer;
            if (!pending.HasValue || player == null) return;
            var (hang, slot, item, _) = pending.Value;
            // Everything is re-checked against the save as it is now, since another player may
            // have changed it during the wait.
            Dictionary<int, string> hung = Hung();
            if (hang && item != null && !hung.ContainsKey(slot)
                && player.GetInventory().ContainsItem(item))
            {
                // The shield is saved before it leaves the inventory, so a failure after this
                // point cannot lose it.
                hung[slot] = KwShieldRecord.Pack(item);
                Save(hung);
                player.UnequipItem(item, true);
                player.GetInventory().RemoveOneItem(item);
            }
            else if (!hang && hung.TryGetValue(slot, out string shield))
            {
                ItemDrop.ItemData copy = KwShieldRecord.Unpack(shield);
                if (copy != null)
                {
                    // The entry is removed only once it unpacks, so a record that cannot be read
                    // stays saved.
                    hung.Remove(slot);
                    Save(hung);
                    KwShieldRecord.Give(player, copy);
                }
            }
        }

        /// <summary>The pending action, its slot and, for a hang, the
        /// exact shield, with the time the request is given up at -
        /// see <see cref="Update"/>.</summary>
        private (bool Hang, int Slot, ItemDrop.ItemData Item, float Until)? pending;

        /// <summary>Set once the handoff and the destroy hook are
        /// registered.</summary>
        private bool joined;
    }
}
