using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// <summary>One hook's aiming and reading: every reach to it is
    /// passed on to its rack with the hook's own number.</summary>
    public sealed class KwShieldHook : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>Which rack this hook belongs to, and this hook's
        /// own number in its save.</summary>
        public KwShieldRack Rack;
        /// <summary>
        /// The index into the rack's slot list and its save, set by AddSlot.
        /// </summary>
        public int Slot;

        /// <summary>A bare reach: take a hung shield, or hang the
        /// shield in hand. Using an item goes through
        /// <see cref="UseItem"/>.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the use key does nothing, so one press does not repeat.
            return !hold && Rack != null && Rack.Use(user, Slot, null);
        }

        /// <summary>Hangs the item the player uses on the hook.</summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return Rack != null && Rack.Use(user, Slot, item);
        }

        public string GetHoverText()
        {
            if (Rack == null) return "";
            return Rack.HoverOf(Slot, Player.m_localPlayer);
        }

        public string GetHoverName()
        {
            return "Shield hook";
        }
        public float GetHoverOffset() { return 0f; }
    }
}
