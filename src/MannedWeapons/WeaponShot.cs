/*
 * Spawns projectiles for manned weapons, steers and scatters their flight direction, and builds
 * hit data from the ammo item. A projectile launched with a body or weapon gets a FiredFrom
 * marker, and a Harmony prefix on Projectile.OnHit skips the hit when the struck collider belongs
 * to that body or weapon.
 */
using HarmonyLib;
using UnityEngine;
namespace MannedWeapons;
internal static class WeaponShot
{
  private static bool installed;
  public const float MostTurn = 5f;
  public static GameObject Launch(GameObject prefab, Vector3 at, Quaternion rotation, Vector3 velocity,
    Character attacker, HitData hit, ItemDrop.ItemData ammo, float noise,
    Rigidbody body = null, Transform weapon = null)
  {
    GameObject go = Object.Instantiate(prefab, at, rotation);
    if (body != null || weapon != null)
    {
      FiredFrom from = go.AddComponent<FiredFrom>();
      from.Body = body;
      from.Weapon = weapon;
    }
    go.GetComponent<IProjectile>()?.Setup(attacker, velocity, noise, hit, null, ammo);
    return go;
  }
  public static Vector3 Way(MannedWeapon weapon, Player shooter, Vector3 from, Vector3 axis, Vector3 carried)
  {
    // Without a frame, or when the shooter does not hold the weapon, the launch axis is used
    // unchanged.
    if (weapon.Frame == null || !weapon.HeldBy(shooter)) return axis;
    WeaponArcs arcs = weapon.Design.Aim;
    Vector3 want = WeaponLay.Way(weapon.Flight, from, weapon.Aim.Mark ?? WeaponSight.Crosshair(weapon, shooter), carried);
    (float yaw, float pitch) = WeaponLay.Angles(weapon, want);
    (yaw, pitch) = WeaponLay.Hold(weapon, arcs, yaw, pitch);
    // Turns at most MostTurn (5°) from the launch axis toward the clamped aim direction.
    return Vector3.RotateTowards(axis, WeaponLay.Direction(weapon, yaw, pitch), MostTurn * Mathf.Deg2Rad, 0f);
  }
  public static Vector3 Scatter(Vector3 way, float degrees)
  {
    if (degrees <= 0f) return way;
    Vector3 side = Vector3.Cross(Vector3.up, way);
    // Falls back to world right when the way is vertical and the cross product vanishes.
    side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.right;
    Vector3 up = Vector3.Cross(way, side).normalized;
    // The square root spreads shots evenly over the cone's cross-section rather than bunching at
    // the centre; with 4° and a draw of 0.25 the tilt is 2°.
    float tilt = degrees * Mathf.Sqrt(Random.Range(0f, 1f)), spin = Random.Range(0f, Mathf.PI * 2f);
    Vector3 roll = side * Mathf.Cos(spin) + up * Mathf.Sin(spin);
    return Quaternion.AngleAxis(tilt, Vector3.Cross(way, roll)) * way;
  }
  public static HitData Hit(ItemDrop.ItemData item)
  {
    ItemDrop.ItemData.SharedData shared = item.m_shared;
    HitData hit = new()
    {
      m_toolTier = (short)shared.m_toolTier,
      m_pushForce = shared.m_attackForce,
      m_backstabBonus = shared.m_backstabBonus,
      m_staggerMultiplier = shared.m_attack.m_staggerMultiplier,
      m_blockable = shared.m_blockable,
      m_dodgeable = shared.m_dodgeable,
      m_skill = shared.m_skillType,
      m_hitType = HitData.HitType.PlayerHit,
      m_itemWorldLevel = (byte)Game.m_worldLevel
    };
    hit.m_damage.Add(item.GetDamage());
    return hit;
  }

  public static void InstallPassThrough(Harmony harmony)
  {
    // Patches at most once, and not at all if OnHit cannot be found.
    if (installed || AccessTools.Method(typeof(Projectile), "OnHit") == null) return;
    installed = true;
    harmony.Patch(AccessTools.Method(typeof(Projectile), "OnHit"),
      prefix: new HarmonyMethod(typeof(WeaponShot), nameof(Through)));
  }

  private static bool Through(Projectile __instance, Collider collider)
  {
    FiredFrom src = collider != null ? __instance.GetComponent<FiredFrom>() : null;
    // Returning false tells Harmony to skip the original OnHit, so the projectile ignores that
    // collider.
    return src == null || !src.Passes(collider);
  }
}
internal sealed class FiredFrom : MonoBehaviour
{
  public Rigidbody Body;
  public Transform Weapon;
  public bool Passes(Collider collider)
  {
    return Body != null && collider.attachedRigidbody == Body || Weapon != null && collider.transform.IsChildOf(Weapon);
  }
}
