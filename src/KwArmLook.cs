/*
 * Runs a cannon's per-frame visuals and muzzle effects. Draw first advances the delayed launch,
 * then poses the moving parts and recoil and shows or hides the breeching tie. Blast spawns each
 * effect prefab a shot names at the muzzle.
 */
using UnityEngine;

namespace Broadside;

public static class KwArmLook
{
    private const float EffectLife = 10f;

    public static void Draw(KwArm arm, in MannedWeapons.WeaponState s)
    {
        arm.Launch.Tick(arm, in s);
        arm.Motion?.Pose(arm, in s);
        arm.Recoil?.Draw(in s);
        arm.Recoil?.Breeching.Show(KwBreechingTie.Shown(arm));
    }

    public static void Blast(KwArm arm, KwShot shot)
    {
        foreach (var name in shot.Effects)
            Muzzle(ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null, arm.Muzzle, shot.EffectScale);
    }

    private static void Muzzle(GameObject prefab, Transform muzzle, float scale)
    {
        var spawned = Mathf.Approximately(scale, 1)
            ? LocalEffects.LocalEffect.Attach(prefab, muzzle, muzzle.position, false, 1f)
            : LocalEffects.LocalEffect.AttachScaled(prefab, muzzle, muzzle.position, false, scale, 1f);
        if (spawned == null) return;
        // Detached so the effect stays where it spawned while the barrel moves, aligned with the
        // muzzle once, and destroyed after 10 s.
        spawned.transform.SetParent(null, true);
        spawned.transform.rotation = muzzle.rotation;
        Object.Destroy(spawned, EffectLife);
    }
}
