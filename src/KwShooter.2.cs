using System;
using System.Collections.Generic;
using Broadside;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>
/// A gun's projectile: fired along the arm and saying what it does.
/// </summary>
public sealed class KwShot(string name)
{
    /// <summary>
    /// The name the shot is known by; its prefab adds a prefix to it.
    /// </summary>
    public string Name { get; } = name;

    /// <summary>
    /// The name the shot prefab is stored under.
    /// </summary>
    public string Prefab => "BS_shot_" + Name;

    /// <summary>
    /// The prefab to fly: any prefab with a <see cref="Projectile"/>.
    /// </summary>
    public string Projectile { get; set; } = "Turret_projectile";

    /// <summary>
    /// The item the shot wears; empty for none.
    /// </summary>
    public string Wears { get; set; } = "";

    /// <summary>
    /// The starting speed, world metres a second.
    /// </summary>
    public float Speed { get; set; } = 60f;

    /// <summary>
    /// The spread each projectile is scattered by.
    /// </summary>
    public float Spread { get; set; } = 0.5f;

    /// <summary>
    /// The seconds it flies before vanishing.
    /// </summary>
    public float Life { get; set; } = 8f;

    /// <summary>
    /// The drop in metres a second squared; zero flies straight.
    /// </summary>
    public float Gravity { get; set; }

    /// <summary>
    /// The projectiles per trigger pull.
    /// </summary>
    public int Count { get; set; } = 1;

    /// <summary>
    /// The damage dealt, per projectile.
    /// </summary>
    public HitData.DamageTypes Damage { get; set; }

    /// <summary>
    /// The force pushing what is hit away from the hit.
    /// </summary>
    public float Push { get; set; } = 40f;

    /// <summary>
    /// The stagger multiplier of a hit.
    /// </summary>
    public float Stagger { get; set; } = 1f;

    /// <summary>
    /// The tool tier of a hit.
    /// </summary>
    public int ToolTier { get; set; }

    /// <summary>
    /// The share of the shot's damage dealt to structures: 1 unchanged, 0 harmless.
    /// </summary>
    public float Structures { get; set; } = 1f;

    /// <summary>
    /// The skill a hit counts towards.
    /// </summary>
    public Skills.SkillType Skill { get; set; } = Skills.SkillType.Crossbows;

    /// <summary>
    /// The game's name of a status effect a hit applies to what it hits; empty for none.
    /// </summary>
    public string Status { get; set; } = "";

    /// <summary>
    /// Whether the shot may strike the water.
    /// </summary>
    public bool HitsWater { get; set; } = true;

    /// <summary>
    /// The effects played where a shot strikes the water. Empty gives no splash.
    /// </summary>
    public List<string> Splash { get; } = ["vfx_WaterImpact_Raft"];

    /// <summary>
    /// The prefabs of the ammunition items the shot uses.
    /// </summary>
    public List<string> Ammo { get; } = [];

    /// <summary>
    /// How many cartridges one pull costs.
    /// </summary>
    public int AmmoPerShot { get; set; } = 1;

    /// <summary>
    /// The further prefabs, with their amounts, the shot draws on.
    /// </summary>
    public List<(string Prefab, int Amount)> Charge { get; } = [];

    /// <summary>
    /// The seconds a reload takes.
    /// </summary>
    public float Reload { get; set; } = 3f;

    /// <summary>
    /// The effects played at the gun when it fires.
    /// </summary>
    public List<string> Effects { get; } = ["fx_turret_fire"];

    /// <summary>
    /// The scale of the firing effects.
    /// </summary>
    public float EffectScale { get; set; } = 1f;

    /// <summary>
    /// Whether the shot dives.
    /// </summary>
    public bool Dives { get; set; }

    /// <summary>
    /// The burst the shot opens; null for none.
    /// </summary>
    public KwBurst Burst { get; set; }

    /// <summary>
    /// Whether the shot repeats.
    /// </summary>
    public bool Repeats { get; set; }

    /// <summary>
    /// A last change made to the shot's game object.
    /// </summary>
    public Action<GameObject> Finish { get; set; }
}
/// <summary>
/// A shot's burst: the blast it opens and the fragments it throws.
/// </summary>
public sealed class KwBurst
{
    /// <summary>
    /// The prefix of a burst's prefab name.
    /// </summary>
    public const string Prefix = "BS_burst_";

    /// <summary>
    /// The effect instanced where the blast opens.
    /// </summary>
    public string Area { get; set; } = "Catapult_Ammo_Projectile_AOE";

    /// <summary>
    /// The reach in metres.
    /// </summary>
    public float Radius { get; set; } = 3f;

    /// <summary>
    /// The damage the blast deals.
    /// </summary>
    public HitData.DamageTypes Damage { get; set; }

    /// <summary>
    /// The push of the blast.
    /// </summary>
    public float Push { get; set; }

    /// <summary>
    /// The game's name of a status effect put on what the blast damages.
    /// </summary>
    public string Status { get; set; } = "";

    /// <summary>
    /// Whether the blast may damage friends.
    /// </summary>
    public bool HitsFriends { get; set; }

    /// <summary>
    /// The number of fragments breaking out of the blast's centre.
    /// </summary>
    public int FragmentCount { get; set; } = 6;

    /// <summary>
    /// The shot each fragment flies as.
    /// </summary>
    public KwShot Fragments { get; set; }

    /// <summary>
    /// The lowest fragment speed in world metres a second.
    /// </summary>
    public float FragmentSpeedMin { get; set; } = 8f;

    /// <summary>
    /// The highest fragment speed in world metres a second.
    /// </summary>
    public float FragmentSpeedMax { get; set; } = 16f;

    /// <summary>
    /// The scatter added to each fragment.
    /// </summary>
    public float FragmentScatter { get; set; } = 0.6f;
}
public static class KwShooter
{
    /// <summary>
    /// Passed to every launch as the noise value.
    /// </summary>
    private const float Noise = 30f;

    /// <summary>
    /// Fire a shot along the arm from its muzzle, inheriting the ship's velocity.
    /// </summary>
    public static bool Fire(KwShot shot, KwArm arm, Character gunner, ItemDrop.ItemData ammo)
    {
        // No prefab for the shot means nothing is fired and the caller gets false.
        GameObject prefab = KwShots.Prefab(shot);
        if (prefab == null)
        {
            return false;
        }

        Transform muzzle = arm.Muzzle;
        Rigidbody body = arm.Carrier;
        // The muzzle's own point velocity includes the ship's turning as well as its travel, so
        // shots leave with the motion of the hull.
        Vector3 velocity = body != null ? body.GetPointVelocity(muzzle.position) : Vector3.zero;

        // The player who works this arm aims by the crosshair; any other gunner along the
        // barrel.
        Vector3 aim =
            gunner is Player player
                ? MannedWeapons.WeaponShot.Way(arm, player, muzzle.position, muzzle.forward,
                    velocity)
                : muzzle.forward;
        // A count of zero or less still fires one projectile.
        for (int i = 0; i < Mathf.Max(1, shot.Count); i++)
        {
            // Each projectile gets its own scatter around the same aim.
            Vector3 dir = MannedWeapons.WeaponShot.Scatter(aim, shot.Spread);
            MannedWeapons.WeaponShot.Launch(prefab, muzzle.position, Quaternion.LookRotation(dir),
                dir * shot.Speed + velocity, gunner, Hit(shot), ammo, Noise, body,
                arm.transform);
        }

        return true;
    }

    /// <summary>
    /// The hit a shot deals, carrying the world level.
    /// </summary>
    public static HitData Hit(KwShot shot)
    {
        return new HitData
        {
            m_damage = shot.Damage,
            m_pushForce = shot.Push,
            m_staggerMultiplier = shot.Stagger,
            m_toolTier = (short)shot.ToolTier,
            m_skill = shot.Skill,
            m_statusEffectHash = string.IsNullOrEmpty(shot.Status) ? 0 : shot.Status.GetStableHashCode(),
            m_hitType = HitData.HitType.PlayerHit,
            m_itemWorldLevel = (byte)Game.m_worldLevel
        };
    }
}
