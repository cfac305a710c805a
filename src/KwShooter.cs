/*
 * Fires one charge from a barrel: looks up the shot's prefab, takes the aim (worked out by
 * WeaponShot when a player fires, else straight along the muzzle), then launches Count shells,
 * each scattered by Spread and carrying the carrier's velocity at the muzzle, with hit data built
 * by Hit.
 */
using MannedWeapons;
using UnityEngine;

namespace Broadside;

// Fires one charge of shot out of a barrel's muzzle.
public static class KwShooter
{
    // A barrel is noisy.
    const float Noise = 30f;

    // Returns false when the prefab is missing (broken install).
    public static bool Fire(KwShot shot, KwArm arm, Character gunner, ItemDrop.ItemData ammo)
    {
        var prefab = KwShots.Prefab(shot);
        if (prefab == null) return false;

        var muzzle = arm.Muzzle;
        var carrier = arm.Carrier;
        // Added to each shell's speed so it keeps the carrier's motion; with no carrier, shells
        // start from world rest.
        var at = carrier != null ? carrier.GetPointVelocity(muzzle.position) : Vector3.zero;

        var forward = gunner is Player aim
            ? WeaponShot.Way(arm, aim, muzzle.position, muzzle.forward, at)
            : muzzle.forward;

        // A Count of zero or less still fires one shell.
        for (var i = 0; i < Mathf.Max(1, shot.Count); i++)
        {
            var way = WeaponShot.Scatter(forward, shot.Spread);

            WeaponShot.Launch(prefab, muzzle.position, Quaternion.LookRotation(way),
                way * shot.Speed + at, gunner, Hit(shot),
                ammo, Noise, carrier, arm.transform);
        }

        return true;
    }

    /// <summary>
    /// No named status gives a status hash of 0.
    /// </summary>
    public static HitData Hit(KwShot shot) => new()
    {
        m_damage = shot.Damage,
        m_pushForce = shot.Push,
        m_staggerMultiplier = shot.Stagger,
        m_toolTier = (short)shot.ToolTier,
        m_skill = shot.Skill,
        m_statusEffectHash = string.IsNullOrEmpty(shot.Status) ? 0
            : shot.Status.GetStableHashCode(),
        m_hitType = HitData.HitType.PlayerHit,
        m_itemWorldLevel = (byte)Game.m_worldLevel
    };
}
