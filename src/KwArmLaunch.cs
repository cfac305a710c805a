/*
 * Delays a cannon's projectile and muzzle effect by its FireDelay. Hold stores the shot, gunner
 * and ammo, and Tick, called on each draw, fires it once the delay has passed, then clears it.
 * Separately, Watch notices the networked shot counter rising and queues the blast effect, so a
 * peer can show it for shots it did not fire.
 */
using MannedWeapons;
using UnityEngine;

namespace Broadside;

public sealed class KwArmLaunch
{
    private const float Late = 2f;

    private float heldAt;

    private KwShot flying;

    private KwShot shown;

    private Player gunner;

    private ItemDrop.ItemData ammo;

    private int seen = -1;

    public void Hold(KwShot shot, Player by, ItemDrop.ItemData item)
    {
        flying = shot;
        gunner = by;
        ammo = item;
        heldAt = Time.time;
    }

    public void Tick(KwArm arm, in WeaponState s)
    {
        Watch(arm, in s);
        var delay = arm.Def.FireDelay;
        if (flying != null && Time.time >= heldAt + delay)
        {
            if (gunner != null) KwShooter.Fire(flying, arm, gunner, ammo);
            flying = null;
            gunner = null;
            ammo = null;
        }
        if (shown != null && s.ShotAge >= delay)
        {
            KwArmLook.Blast(arm, shown);
            shown = null;
        }
    }

    private void Watch(KwArm arm, in WeaponState s)
    {
        // seen resets on first use or when the counter drops; a shot older than FireDelay plus 2 s
        // queues no effect.
        if (seen < 0 || s.Shots < seen)
            seen = s.Shots;
        if (s.Shots <= seen)
            return;
        seen = s.Shots;
        if (s.ShotAge < arm.Def.FireDelay + Late)
            shown = KwArmTrigger.Of(arm.Def, arm.Link.Zdo.GetInt(arm.Link.Kind));
    }
}
