using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>A set of shield hooks whose hung shields live in the
    /// part's save. The save is polled and the shown shields are
    /// redrawn when it changes; how a hang or a take goes through is
    /// up to the subclass.</summary>
    public abstract class KwShieldRack : MonoBehaviour
    {
        /// <summary>
        /// Seconds between save checks; other players' changes show up within this time.
        /// </summary>
        private const float Poll = 0.5f;

        protected abstract void Hang(Player player, int slot, ItemDrop.ItemData shield);

        protected abstract void Take(Player player, int slot);

        protected ZNetView View { get; set; }

        public int Count
        {
            get { return slots.Count; }
        }

        /// <summary>Adds a hook at a local place and turn, with a box
        /// to aim at, and returns its number.</summary>
        protected int AddSlot(Transform parent, Vector3 at, Quaternion turn)
        {
            // A hook is numbered by its position in the list, the slot number the save uses.
            GameObject hook = new GameObject("shield_hook" + slots.Count)
            {
                layer = LayerMask.NameToLayer("item")
            };
            hook.transform.SetParent(parent, false);
            hook.transform.SetLocalPositionAndRotation(at, turn);
            GameObject hit = new GameObject("hit") { layer = hook.layer };
            hit.transform.SetParent(hook.transform, false);
            BoxCollider box = hit.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.04f, -0.01f);
            box.size = new Vector3(0.9f, 0.68f, 0.46f);
            KwShieldHook handle = hook.AddComponent<KwShieldHook>();
            handle.Rack = this;
            handle.Slot = slots.Count;
            KwHoverForward.OnColliders(hook.transform);
            slots.Add(hook.transform);
            // A value the save never returns, so the next Redraw always redraws onto the changed
            // hooks.
            seen = "\u0001";
            return slots.Count - 1;
        }

        /// <summary>Removes every hook and every shown shield.</summary>
        protected void ClearSlots()
        {
            foreach (Transform slot in slots)
                if (slot != null) Destroy(slot.gameObject);
            slots.Clear();
            shown.Clear();
            names.Clear();
            seen = "\u0001";
        }

        protected void StartPolling()
        {
            // Polling is how changes made on other clients show up; the save is not pushed here.
            InvokeRepeating(nameof(Refresh), Poll, Poll);
        }

        /// <summary>The saved shields, by slot.</summary>
        protected Dictionary<int, string> Hung()
        {
            // An invalid view reads as the empty string, which gives no shields.
            return KwShieldRecord.Read(View != null && View.IsValid()
                ? View.GetZDO().GetString(KwShieldRecord.Hash, "") : "");
        }

        protected void Save(Dictionary<int, string> hung)
        {
            // Only called by the owner path; writing to a non-owned save is not guarded here.
            View.GetZDO().Set(KwShieldRecord.Hash, KwShieldRecord.Write(hung));
            Refresh();
        }

        /// <summary>A hook's world position, or the rack's own for a
        /// slot that is not there.</summary>
        protected Vector3 SlotAt(int slot)
        {
            if (slot < 0 || slot >= slots.Count || slots[slot] == null)
                return transform.position;
            return slots[slot].position;
        }

        protected void Refresh()
        {
            PatchGuard.Guard.Run("Broadside shield hooks", Redraw);
        }

        private void Redraw()
        {
            string saved = View != null && View.IsValid()
                ? View.GetZDO().GetString(KwShieldRecord.Hash, "") : "";
            // Redraw is skipped while the saved string is unchanged, so the half-second poll costs
            // one string read.
            if (saved == seen) return;
            seen = saved;
            foreach (GameObject shield in shown.Values)
                if (shield != null) Destroy(shield);
            shown.Clear();
            names.Clear();
            foreach (KeyValuePair<int, string> entry in KwShieldRecord.Read(saved))
                Show(entry.Key, entry.Value);
        }

        private void Show(int slot, string saved)
        {
            ItemDrop.ItemData item = KwShieldRecord.Unpack(saved);
            // Slots past the current hooks are ignored but stay in the save.
            if (item == null || slot < 0 || slot >= slots.Count) return;
            names[slot] = item.m_shared.m_name;
            // The name is still recorded when nothing is drawn, so the hover text stays right.
            if (KwShipBody.Drawn)
            {
                GameObject shield = KwShieldShow.Hang(slots[slot], item);
                if (shield != null) shown[slot] = shield;
            }
        }

        public string HoverOf(int slot, Humanoid user)
        {
            if (names.TryGetValue(slot, out string name))
                return Localization.instance.Localize("Shield hook (" + name
                    + ")\n[<color=yellow><b>$KEY_Use</b></color>] Take the shield");
            return Localization.instance.Localize(KwShieldRecord.Hangs(user?.LeftItem)
                ? "Shield hook\n[<color=yellow><b>$KEY_Use</b></color>] Hang your shield here"
                : "Shield hook\nHold a shield to hang it here");
        }

        /// <summary>A reach to a hook: takes a hung shield with a bare
        /// reach, or hangs the given item, or the shield in hand.</summary>
        public bool Use(Humanoid user, int slot, ItemDrop.ItemData item)
        {
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer
                || View == null || !View.IsValid())
                return false;
            // Outside a ward's access the reach is consumed but does nothing.
            if (!PrivateArea.CheckAccess(SlotAt(slot), 0f, true, false))
                return true;
            if (Hung().ContainsKey(slot))
            {
                if (item == null) Take(player, slot);
                // A used item on an occupied hook returns false, so the game can try other uses of
                // that item.
                return item == null;
            }
            ItemDrop.ItemData shield = item ?? player.LeftItem;
            if (KwShieldRecord.Hangs(shield))
                Hang(player, slot, shield);
            else
                player.Message(MessageHud.MessageType.Center, item == null
                    ? "Hold a shield to hang it here"
                    : "Only a shield hangs here");
            return true;
        }

        /// <summary>Drops every hung shield just above its hook and
        /// empties the save; only the owner does.</summary>
        public void DropAll()
        {
            // Only the owner drops, so each shield spawns once rather than once per client.
            if (View == null || !View.IsValid() || !View.IsOwner()) return;
            foreach (KeyValuePair<int, string> entry in Hung())
                KwShieldRecord.Drop(entry.Value,
                    SlotAt(entry.Key) + Vector3.up * 0.3f, Quaternion.identity);
            // The save is cleared after dropping so the same shields cannot be dropped again.
            View.GetZDO().Set(KwShieldRecord.Hash, "");
        }

        private readonly List<Transform> slots = new List<Transform>();
        private readonly Dictionary<int, GameObject> shown = new Dictionary<int, GameObject>();
        private readonly Dictionary<int, string> names = new Dictionary<int, string>();
        /// <summary>
        /// A control character a real save string does not start with, so the first Redraw always
        /// runs.
        /// </summary>
        private string seen = "\u0001";
    }
}
