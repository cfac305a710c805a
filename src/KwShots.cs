/*
 * Builds one projectile prefab per shot by copying a projectile prefab already in the scene and
 * rewriting its flight, hit, splash, look and burst settings. Install makes every shot first and
 * only then registers everything in All, which also holds the burst area copies and any fragment
 * shots made along the way. Shots is keyed by shot name, so each name is made once and Prefab
 * finds it afterwards; a burst's fragments are a shot of their own, made through Make.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public static class KwShots
{
    public const string Prefix = "BS_shot_";
    /// <summary>
    /// Shots holds only shot copies, while All also holds area effect copies, and All is what gets
    /// registered.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Shots = new();
    private static readonly List<GameObject> All = new();

    public static GameObject Prefab(KwShot shot) => Shots.TryGetValue(shot.Name, out GameObject p) ? p : null;

    public static void Install(ZNetScene scene, IEnumerable<KwShot> shots)
    {
        foreach (KwShot shot in shots)
            Make(scene, shot);
        foreach (GameObject prefab in All)
            BundlePrefabs.NetPrefabs.Register(scene, prefab);
    }

    private static GameObject Make(ZNetScene scene, KwShot shot)
    {
        // A repeated name returns the existing copy, which also covers a shot listed directly and
        // again as another shot's fragments.
        if (Shots.TryGetValue(shot.Name, out GameObject made))
            return made;
        GameObject flies = scene.GetPrefab(shot.Projectile);
        // On failure the name is not cached, so a later call tries again.
        if (flies == null || flies.GetComponent<Projectile>() == null)
        {
            Log.Warn($"Broadside cannons: shot {shot.Name} has no projectile: the game has no {shot.Projectile}.");
            return null;
        }
        GameObject copy = BundlePrefabs.PrefabBench.Copy(flies, shot.Prefab);
        // The copy is cached before it is dressed, so a burst whose fragments name this same shot
        // gets this copy back instead of calling Make again without end.
        Shots[shot.Name] = copy;
        All.Add(copy);
        Dress(scene, copy, shot);
        // Finish runs after dressing, so it sees the final settings and can override them.
        shot.Finish?.Invoke(copy);
        return copy;
    }

    private static void Dress(ZNetScene scene, GameObject copy, KwShot shot)
    {
        Projectile p = copy.GetComponent<Projectile>();
        p.m_doOwnerRaytest = false;
        Fly(p, shot);
        KwShotHits.Set(copy, shot.Structures);
        Splash(scene, p, shot);
        if (shot.Wears.Length > 0)
            KwShotLook.Wear(copy, shot.Wears);
        if (shot.Dives)
            copy.AddComponent<KwShotWater>();
        if (shot.Burst != null)
            Burst(scene, p, shot.Name, shot.Burst);
    }

    private static void Fly(Projectile p, KwShot shot)
    {
        p.m_gravity = shot.Gravity;
        p.m_ttl = shot.Life;
        p.m_drag = 0f;
        p.m_damage = shot.Damage;
        p.m_aoe = 0f;
        p.m_attackForce = shot.Push;
        p.m_statusEffect = shot.Status;
        // Diving shots do not stop at the water; KwShotWater takes over once they go under.
        p.m_canHitWater = shot.HitsWater && !shot.Dives;
        p.m_hitMidFlight = false;
        p.m_hitOwner = false;
        p.m_hitFriendly = false;
        p.m_bounce = false;
        p.m_respawnItemOnHit = false;
        p.m_spawnOnTtl = false;
        p.m_spawnOnHit = null;
        // A fresh empty list drops any random spawns inherited from the source prefab.
        p.m_randomSpawnOnHit = new List<GameObject>();
    }

    private static void Splash(ZNetScene scene, Projectile p, KwShot shot)
    {
        List<EffectList.EffectData> found = new();
        foreach (string name in shot.Splash)
        {
            GameObject effect = scene.GetPrefab(name);
            if (effect != null)
                found.Add(new EffectList.EffectData { m_prefab = effect });
            else
                Log.Warn($"Broadside cannons: shot {shot.Name} has no splash {name}: the game has no such effect.");
        }
        if (found.Count > 0)
            p.m_hitWaterEffects = new EffectList { m_effectPrefabs = found.ToArray() };
    }

    private static void Burst(ZNetScene scene, Projectile p, string name, KwBurst burst)
    {
        bool fragments = burst.Fragments != null;
        // Fragments take priority over an area effect when a burst sets both.
        GameObject spawn = fragments ? Make(scene, burst.Fragments) : Area(scene, name, burst);
        if (spawn == null)
            return;
        p.m_spawnOnHit = spawn;
        p.m_spawnOnHitChance = 1f;
        // At least one fragment is spawned, so a FragmentCount of 0 still gives 1; an area burst
        // spawns once.
        p.m_spawnCount = fragments ? Mathf.Max(1, burst.FragmentCount) : 1;
        p.m_spawnOnTerrain = true;
        p.m_spawnOnWearNTear = true;
        p.m_spawnOnCharacters = true;
        p.m_staticHitOnly = false;
        p.m_groundHitOnly = false;
        p.m_projectilesInheritHitData = false;
        p.m_onlySpawnedProjectilesDealDamage = false;
        p.m_divideDamageBetweenProjectiles = false;
        // Only fragments get a new velocity on spawn.
        p.m_spawnProjectileNewVelocity = fragments;
        p.m_spawnProjectileHemisphereDir = true;
        p.m_projectileReturn = false;
        p.m_spawnProjectileMinVel = burst.FragmentSpeedMin;
        p.m_spawnProjectileMaxVel = burst.FragmentSpeedMax;
        p.m_spawnProjectileRandomDir = burst.FragmentScatter;
    }

    private static GameObject Area(ZNetScene scene, string name, KwBurst burst)
    {
        GameObject area = scene.GetPrefab(burst.Area);
        if (area == null || area.GetComponent<Aoe>() == null)
        {
            Log.Warn($"Broadside cannons: shot {name} bursts in nothing: the game has no area effect {burst.Area}.");
            return null;
        }
        // The area copy is named "BS_burst_" plus the shot name and is kept only in All.
        GameObject copy = BundlePrefabs.PrefabBench.Copy(area, "BS_burst_" + name);
        All.Add(copy);
        Aoe aoe = copy.GetComponent<Aoe>();
        aoe.m_useAttackSettings = false;
        aoe.m_useCollider = null;
        aoe.m_radius = burst.Radius;
        aoe.m_damage = burst.Damage;
        aoe.m_statusEffect = burst.Status;
        aoe.m_attackForce = burst.Push;
        aoe.m_hitFriendly = burst.HitsFriends;
        aoe.m_hitOwner = false;
        return copy;
    }
}
