using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// A volley loads the way solo gun use does: every barrel that fired is queued
// at its own reload-due time, and the load only begins once that time comes.
// Firing again restarts the wait.
public static class KwBroadsideReload
{
    // A queued load still waiting this long after it fell due is dropped.
    const float GiveUp = 10f;

    // The ammo the ship's piles and the captain's pack hold for an order.
    public static KwAmmoStore Store(Player captain, KwShipRiders ship)
    {
        return KwPileStore.Plan(ship, captain);
    }

    public static void Fired(KwArm arm, Player captain, int kind)
    {
        // A barrel is queued once; firing again restarts its wait.
        queued.RemoveAll(q => q.arm == arm);
        // The barrel falls due Rest seconds after this shot. A shot at 10 s with a 4 s rest is due
        // at 14 s.
        queued.Add((arm, captain, kind, Time.time + arm.Design.Reload.Rest));
    }

    public static void Tick()
    {
        // Walking backward lets RemoveAt drop entries without skipping the next one.
        for (var p = queued.Count - 1; p >= 0; p--)
        {
            var (arm, captain, kind, at) = queued[p];
            if (Time.time < at) continue;

            var begun = Begin(arm, captain, kind);
            // An entry stays only while the result is Wait or Asked, and never past GiveUp seconds
            // after it fell due. Due at 14 s, it is dropped at 24 s whatever Begin says. Begun,
            // Short and Gone remove it at once.
            if (begun != KwReload.Wait && begun != KwReload.Asked
                || Time.time > at + GiveUp)
            {
                queued.RemoveAt(p);
            }
        }
    }

    public static bool Queued(KwArm arm)
    {
        return queued.Exists(q => q.arm == arm);
    }

    // Some barrel is still waiting to load.
    public static bool Pending => queued.Count > 0;

    // Starts the load cycle on a barrel that is ready for one.
    public static KwReload Begin(KwArm arm, Player captain, int kind)
    {
        var ready = Ready(arm, captain);
        if (ready != KwReload.Ready)
        {
            // A barrel that can no longer load gives up any ask still open to the piles.
            if (ready == KwReload.Gone && arm is not null) KwPileAsk.Close(arm);
            return ready;
        }

        var ship = KwPileAsk.ShipOf(arm);

        // While the piles are being asked, nothing is taken yet. The caller keeps the entry.
        if (KwPileAsk.Asking(arm, captain, ship, kind)) return KwReload.Asked;

        if (!KwArmReload.Load(arm, KwPileStore.Take(ship, captain), kind)) return KwReload.Short;

        // The cycle starts at its first step, now.
        var keys = arm.Design.Keys;
        // Stage 0 and step 1 are written together with the clock, so every client reads the cycle
        // as started now.
        arm.Link.Zdo.Set(keys.Stage, 0);
        arm.Link.Zdo.Set(keys.Step, 1);
        arm.Link.Zdo.Set(keys.StepAt, MannedWeapons.WeaponClock.Now());
        return KwReload.Begun;
    }

    static KwReload Ready(KwArm arm, Player captain)
    {
        if (arm == null || captain == null || captain.IsDead() || !arm.Link.Valid
            || !arm.Net.IsOwner() || arm.Frame == null) return KwReload.Gone;

        var state = arm.State;
        if (arm.Manned || !arm.Tower.IsNone() || state.Loaded || state.Busy || state.Step != 0)
            return KwReload.Gone;

        // An idle, empty barrel waits until its shot age reaches the rest time.
        return state.ShotAge >= arm.Design.Reload.Rest ? KwReload.Ready : KwReload.Wait;
    }

    // How many of a volley will load, against the stores as they are now, and
    // what the first that will not is short of.
    public static int Forecast(List<KwArm> firing, KwAmmoStore store, out string shortOf)
    {
        // One tally serves the whole volley, so each gun's payment draws down what the next can
        // use. Later guns come up short first.
        var tally = new KwAmmoTally(store);
        var loads = 0;
        shortOf = null;

        foreach (var arm in firing)
        {
            var kind = arm.Link.Zdo.GetInt(arm.Link.LoadKind);
            if (KwArmReload.Pay(arm.Def, tally, kind, out _) >= 0) loads++;
            else shortOf ??= KwArmReload.Short(arm.Def, tally, kind);
        }

        return loads;
    }

    static readonly List<(KwArm arm, Player captain, int kind, float at)> queued = [];
}
