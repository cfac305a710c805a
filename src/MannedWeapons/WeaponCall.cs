using UnityEngine;

namespace MannedWeapons
{
    /// <summary>Calling a holder to reload the weapon, and who gets to do it.</summary>
    internal static class WeaponCall
    {
        /// <summary>How long a called answer may take to arrive.</summary>
        private const float Patience = 2f;

        /// <summary>
        /// Hooks up the call, answer and order handlers for this weapon; the caller id in the
        /// payload is ignored in favour of the sender.
        /// </summary>
        public static void Register(MannedWeapon weapon)
        {
            WeaponKeys keys = weapon.Design.Keys;
            weapon.Net.Register<long>(keys.Call, (sender, caller) => Asked(weapon, sender));
            weapon.Net.Register<bool>(keys.Called, (_, granted) => Answer(weapon, granted));
            weapon.Net.Register<long>(keys.Order, (sender, caller) => Ordered(weapon, sender));
        }

        /// <summary>Sends a direct order to the weapon when it is ready.</summary>
        public static bool Order(MannedWeapon weapon, Player caller)
        {
            if (weapon.Frame == null || !weapon.Net.IsValid() || !Ready(weapon)) return false;

            weapon.Net.InvokeRPC(weapon.Design.Keys.Order, caller.GetPlayerID());
            return true;
        }

        /// <summary>Loaded and not mid-shot.</summary>
        public static bool Ready(MannedWeapon weapon)
        {
            WeaponState s = weapon.State;
            return s.Loaded && !s.Busy;
        }

        private static void Ordered(MannedWeapon weapon, long sender)
        {
            // Only the owner decides, so two peers never act on one order at once.
            if (!weapon.Net.IsOwner()) return;

            Player me = Player.m_localPlayer;
            // When the owner holds the weapon, it reloads straight away; otherwise the order falls
            // back to the same grant path as a call.
            if (me != null && weapon.HeldBy(me))
            {
                WeaponReload.Ordered(weapon, me);
                return;
            }
            Asked(weapon, sender);
        }

        /// <summary>Asks the owner whether the caller may take the job on.</summary>
        public static bool Ask(MannedWeapon weapon, Player caller)
        {
            if (weapon.Frame == null || !weapon.Net.IsValid() || !Fit(weapon)) return false;

            weapon.Net.InvokeRPC(weapon.Design.Keys.Call, caller.GetPlayerID());
            return true;
        }

        /// <summary>Loaded, still, and minding nobody.</summary>
        public static bool Fit(MannedWeapon weapon)
        {
            WeaponState s = weapon.State;
            // A live holder within holder range still minds the weapon, so a call is only fit
            // while nobody valid holds it.
            return s.Loaded && !s.Busy && !WeaponHold.ValidUser(weapon, s.User);
        }

        private static void Asked(MannedWeapon weapon, long sender)
        {
            if (!weapon.Net.IsOwner()) return;

            bool grant = weapon.Frame != null && Fit(weapon) && weapon.Free;
            ZDO zdo = weapon.Net.GetZDO();
            // Ownership moves to the caller only on a grant, and the record is sent to them first
            // so they hold current state before they start writing.
            if (grant && zdo.GetOwner() != sender)
            {
                ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
                zdo.SetOwner(sender);
            }
            weapon.Net.InvokeRPC(sender, weapon.Design.Keys.Called, grant);
        }

        private static void Answer(MannedWeapon weapon, bool granted)
        {
            // A refusal leaves calledAt as it is, so only a grant starts the wait.
            if (granted) weapon.calledAt = Time.time;
        }

        /// <summary>The owner carries out a granted call; elsewhere a call that waited too long lapses.</summary>
        public static void Tick(MannedWeapon weapon)
        {
            // The owner with a local player runs the reload itself and clears the pending call.
            if (weapon.Net.IsValid() && weapon.Net.IsOwner())
            {
                Player me = Player.m_localPlayer;
                if (me != null)
                {
                    weapon.calledAt = -1f;
                    WeaponReload.Called(weapon, me);
                    return;
                }
            }
            // Elsewhere a granted call lapses after Patience seconds. This assumes calledAt is -1
            // when no call is pending.
            if (Time.time - weapon.calledAt > Patience) weapon.calledAt = -1f;
        }
    }
}
