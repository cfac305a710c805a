using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The captain re-arming: every unmanned arm that has fired is reloaded straight out of his pack, once it has
    /// rested long enough after its shot.
    /// </summary>
    public static class KwBroadsideReload
    {
        private static readonly List<(KwArm arm, Player captain, int kind, float when)> queued = new List<(KwArm, Player, int, float)>();

        /// <summary>How long past its time a reload keeps being retried before it is dropped.</summary>
        private const float GiveUp = 10f;

        /// <summary>The ammunition behind the captain's hands: the pack on his back.</summary>
        public static KwAmmoStore Store(Player captain) => new KwPackStore(((Humanoid)captain).GetInventory());

        /// <summary>A gun has just fired: queue its reload for when it has rested.</summary>
        /// <param name="kind">The load it fired, kept so the same kind is loaded next.</param>
        public static void Fired(KwArm arm, Player captain, int kind)
        {
            // One entry per arm: a new shot replaces any reload still waiting.
            queued.RemoveAll(q => ReferenceEquals(q.arm, arm));
            // Rest is the time after firing before a reload may begin.
            queued.Add((arm, captain, kind, Time.time + arm.Design.Reload.Rest));
        }

        /// <summary>
        /// Every frame: begin the reloads that are due, retrying those that must still wait.
        /// </summary>
        public static void Tick()
        {
            // The list is walked backwards so RemoveAt does not skip entries.
            for (int i = queued.Count - 1; i >= 0; i--)
            {
                (KwArm arm, Player captain, int kind, float when) = queued[i];

                // Not yet due; once due, dropped unless it must wait, and then only until it has waited too long.
                if (Time.time < when) continue;
                // Begun, Short and Gone all drop the entry; only Wait keeps it, and never for more
                // than ten seconds past its time.
                if (Begin(arm, captain, kind) != KwReload.Wait || Time.time > when + GiveUp) queued.RemoveAt(i);
            }
        }

        /// <summary>Whether a reload is already queued for this gun.</summary>
        public static bool Queued(KwArm arm) => queued.Exists(q => ReferenceEquals(q.arm, arm));

        public static bool Pending => queued.Count > 0;

        /// <summary>Begins loading an arm this machine owns, paid for out of the captain's pack.</summary>
        /// <remarks>
        /// The arm's own zdo carries the wind-up (the stage, the step and its clock), so the load runs for every peer.
        /// </remarks>
        public static KwReload Begin(KwArm arm, Player captain, int kind)
        {
            if (arm == null || captain == null || captain.IsDead() || !arm.Link.Valid || !arm.Net.IsOwner() || arm.Frame == null) return KwReload.Gone;
            MannedWeapons.WeaponState state = arm.State;
            // Manned, hauled, loaded or winding-up guns are left alone and reported as Gone.
            if (arm.Manned || !arm.Tower.IsNone() || state.Loaded || state.Busy || state.Step != 0) return KwReload.Gone;

            // Too soon after its last shot: try again later.
            if (state.ShotAge < arm.Design.Reload.Rest) return KwReload.Wait;

            // The ammunition is paid before the wind-up keys are set; a short pack leaves the zdo
            // untouched.
            if (!KwArmReload.Load(arm, Store(captain), kind)) return KwReload.Short;

            MannedWeapons.WeaponKeys keys = arm.Design.Keys;
            // Stage 0 and step 1, stamped with the weapon clock, start the wind-up that every peer
            // follows.
            arm.Link.Zdo.Set(keys.Stage, 0);
            arm.Link.Zdo.Set(keys.Step, 1);
            arm.Link.Zdo.Set(keys.StepAt, MannedWeapons.WeaponClock.Now());
            return KwReload.Begun;
        }

        /// <summary>How many of the firing guns the captain's pack can reload, told alongside the broadside (see <see cref="KwArmReload.Pay"/>).</summary>
        /// <remarks>
        /// The guns are counted together against one tally of the pack, so two guns drawing on the last load of the same
        /// kind show as a shortfall. The first thing found short is named.
        /// </remarks>
        public static int Forecast(List<KwArm> firing, KwAmmoStore store, out string shortOf)
        {
            var tally = new KwAmmoTally(store);
            var covered = 0;
            shortOf = null;

            foreach (KwArm arm in firing)
            {
                int kind = arm.Link.Zdo.GetInt(arm.Link.LoadKind, 0);
                // Pay draws from the shared tally, so each covered gun leaves less for the ones
                // after it.
                if (KwArmReload.Pay(arm.Def, tally, kind, out _) >= 0) covered++;
                else shortOf ??= KwArmReload.Short(arm.Def, tally, kind);
            }
            return covered;
        }
    }
}
