using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Keeps the unmanned cannons of the steered ship loaded out of the captain's pack.
    /// </summary>
    public static class KwBroadsideLoad
    {
        /// <summary>How often the captain's loader looks over the arms, and the rest before the same arm is tried or asked for again.</summary>
        public const float Every = 0.2f, Again = 2f;

        private static readonly Dictionary<KwArm, float> asked = new Dictionary<KwArm, float>(), shortAt = new Dictionary<KwArm, float>();
        private static float next;

        /// <summary>
        /// Every fifth of a second, on the ship the captain is steering: begin loading the first empty arm out of the captain's pack.
        /// An arm this client does not own is asked for from its owner (<see cref="Asked"/>) instead.
        /// </summary>
        public static void Tick(Player captain, List<KwArm> aboard)
        {
            if (captain == null || aboard == null || aboard.Count == 0) { Forget(); return; }
            // While a broadside reload waits in its queue, the loader stands aside so the two
            // never charge the pack for the same arm.
            if (Time.time < next || KwBroadsideReload.Pending) return;
            next = Time.time + Every;

            // At most one arm begins loading a tick.
            foreach (KwArm arm in aboard) if (Wants(arm) && Try(arm, captain)) return;
        }

        /// <summary>Whether an arm is unmanned, not hauled, empty and idle, with no reload already queued.</summary>
        public static bool Wants(KwArm arm)
        {
            if (arm == null || arm.Frame == null || !arm.Link.Valid || arm.Manned || !arm.Tower.IsNone()) return false;

            MannedWeapons.WeaponState s = arm.State;
            // A nonzero step means a wind-up is already under way, so the arm is not loaded a
            // second time.
            return !s.Loaded && !s.Busy && s.Step == 0 && !KwBroadsideReload.Queued(arm);
        }

        private static bool Try(KwArm arm, Player captain)
        {
            // Not ours: ask its owner to hand it over, no more often than every few seconds.
            if (!arm.Net.IsOwner())
            {
                // The request is rate-limited to once every two seconds per arm, and this tick
                // goes on to the next arm.
                if (Due(asked, arm)) arm.Net.InvokeRPC("BS_Arm_Load", new object[] { captain.GetPlayerID() });
                return false;
            }

            // Short of ammunition: leave this arm a while before trying it again.
            if (shortAt.TryGetValue(arm, out float since) && Time.time < since + Again) return false;

            KwReload done = KwBroadsideReload.Begin(arm, captain, arm.Link.Zdo.GetInt(arm.Link.LoadKind));
            // A result other than Short, Gone or Wait included, clears the back-off.
            if (done == KwReload.Short) shortAt[arm] = Time.time;
            else shortAt.Remove(arm);
            return done == KwReload.Begun;
        }

        private static bool Due(Dictionary<KwArm, float> last, KwArm arm)
        {
            if (last.TryGetValue(arm, out float at) && Time.time < at + Again) return false;
            last[arm] = Time.time;
            return true;
        }

        public static void Asked(KwArm arm, long sender)
        {
            if (!arm.Net.IsValid() || !arm.Net.IsOwner() || arm.Frame == null || arm.Manned || !arm.Tower.IsNone()) return;

            MannedWeapons.WeaponState s = arm.State;
            ZDO net = arm.Net.GetZDO();
            // An arm that is busy, loaded or already owned by the asker is not handed over.
            if (s.Loaded || s.Busy || s.Step != 0 || net.GetOwner() == sender) return;

            // Hand an idle, empty arm to the asking captain so his client can load it.
            ZDOMan.instance.ForceSendZDO(sender, net.m_uid);
            net.SetOwner(sender);
        }

        /// <summary>A peer that steers another ship should not keep per-arm throttles for a ship it has left.</summary>
        private static void Forget()
        {
            if (asked.Count > 0) asked.Clear();
            if (shortAt.Count > 0) shortAt.Clear();
        }
    }
}
