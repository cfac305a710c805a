using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Scales the damage of projectiles whose prefab has a structure share when they hit a
/// structure, and of shots under water.
/// </summary>
public static class KwShotHits
{
    /// <summary>
    /// Keyed by the stable hash of the prefab name, which matches what a projectile's ZDO reports
    /// as its prefab.
    /// </summary>
    private static readonly Dictionary<int, float> Structures = new Dictionary<int, float>();

    /// <summary>
    /// Set the share of structure damage the matching projectiles deal; a share of 1 removes
    /// the entry.
    /// </summary>
    public static void Set(GameObject prefab, float structures)
    {
        int key = prefab.name.GetStableHashCode();
        // Shares near 1 are dropped, so only real changes cost a lookup on each hit.
        if (!Mathf.Approximately(structures, 1f))
        {
            Structures[key] = structures;
        }
        else
        {
            Structures.Remove(key);
        }
    }

    /// <summary>
    /// The structure share for the projectile's prefab, or 1 if none was configured.
    /// </summary>
    private static float Times(Projectile projectile)
    {
        ZDO zdo = projectile.m_nview != null ? projectile.m_nview.GetZDO() : null;
        if (zdo == null || Structures.Count <= 0 ||
            !Structures.TryGetValue(zdo.GetPrefab(), out float value))
        {
            return 1f;
        }

        return value;
    }

    private static object Change(Projectile projectile, Collider collider)
    {
        float times = Times(projectile);
        KwShotWater water = projectile.GetComponent<KwShotWater>();
        bool under = water != null && water.Under;
        // Nothing configured and not under water: the hit goes through unchanged.
        if (Mathf.Approximately(times, 1f) && !under)
        {
            return null;
        }

        // Only pieces take the structure share; under water the water share applies unless
        // what was hit reads the speed itself.
        GameObject hit = Projectile.FindHitObject(collider);
        // The structure share only applies to objects with WearNTear, so creatures and the ground
        // take full damage.
        float scale = (hit != null && hit.GetComponent<WearNTear>() != null
            ? times
            : 1f) * (under && !ReadsSpeed(hit) ? water.Share : 1f);
        if (Mathf.Approximately(scale, 1f))
        {
            return null;
        }

        HitData.DamageTypes saved = projectile.m_damage;
        // Modify changes the projectile's own damage, so the caller keeps the value before it to
        // put back.
        projectile.m_damage.Modify(scale);
        return saved;
    }

    /// <summary>
    /// Whether the hit collider belongs to a router ship — its speed rules, not the flat share.
    /// </summary>
    private static bool ReadsSpeed(GameObject hit)
    {
        return hit != null && hit.GetComponent<KwShipHitRouter>() != null;
    }

    /// <summary>
    /// Scales a projectile's damage before its hit and restores it right after.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    private static class Hit
    {
        [HarmonyPrefix]
        private static void Prefix(Projectile __instance, Collider collider, out object __state)
        {
            // Without a collider nothing is scaled and the postfix has nothing to restore.
            __state = collider != null ? Change(__instance, collider) : null;
        }

        [HarmonyPostfix]
        private static void Postfix(Projectile __instance, object __state)
        {
            if (__state is HitData.DamageTypes saved)
            {
                // Restoring after the hit keeps the scale from piling up if the projectile hits
                // again.
                __instance.m_damage = saved;
            }
        }
    }
}
