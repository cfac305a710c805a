using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Cannons — the shots each gun fires: the ball it wears, the powder it
/// charges, its damage, its burst and its flight.
/// </summary>
public static class KwCannons
{
    public const string Bronze = "cannon_bronze";
    public const string SmallIron = "cannon_small_iron";

    public const string Small = "cannon_small";

    public const string Large = "cannon_large";

    /// <summary>
    /// Damage multiplier against structures, the same for every gun.
    /// </summary>
    public const float OnStructures = 1.6f;

    private const string Ball = "Catapult_Ammo_Projectile";

    /// <summary>The area the burst spawns; see <see cref="KwBurst"/>.Area.</summary>
    private const string Blast = "siegebomb_explosion";

    /// <summary>The explosion's sound, listed first among the shot's effects.</summary>
    private const string Bang = "sfx_bombdynamite_explosion";

    public static KwShot BronzeShot()
    {
        var shot = Shot(Bronze, "BS_CannonballStone",
            powder: 1, blunt: 50, burst: Burst(radius: 2.5f, blunt: 15, fire: 0, push: 20));

        shot.Speed = 48;
        shot.Gravity = 5;
        shot.Spread = 1.0f;
        shot.Push = 60;
        shot.Stagger = 1.5f;
        shot.Reload = 8;
        shot.EffectScale = 0.35f;
        return shot;
    }

    public static KwShot SmallIronShot()
    {
        var shot = Shot(SmallIron, "BS_CannonballIron",
            powder: 1, blunt: 50.625f, burst: Burst(radius: 2.5f, blunt: 22.5f, fire: 0, push: 20));

        shot.Speed = 48;
        shot.Gravity = 5;
        shot.Spread = 1.0f;
        shot.Push = 60;
        shot.Stagger = 1.5f;
        shot.Reload = 8;
        shot.EffectScale = 0.35f;
        return shot;
    }

    public static KwShot SmallShot()
    {
        var shot = Shot(Small, "BS_CannonballIron",
            powder: 2, blunt: 95.625f, burst: Burst(radius: 3f, blunt: 45f, fire: 0, push: 30));

        // The bigger ball has more powder behind it.
        shot.Speed = 56;
        shot.Gravity = 4.5f;
        shot.Spread = 0.8f;
        shot.Push = 80;
        shot.Stagger = 2f;
        shot.Reload = 7;
        shot.EffectScale = 0.42f;
        return shot;
    }

    public static KwShot LargeShot()
    {
        var shot = Shot(Large, "BS_CannonballFlametal",
            powder: 3, blunt: 185.625f, burst: Burst(radius: 4f, blunt: 78.75f, fire: 33.75f, push: 50));

        shot.Speed = 62;
        shot.Gravity = 5.5f;
        shot.Spread = 0.6f;
        shot.Push = 120;
        shot.Stagger = 3f;
        shot.Reload = 10;

        // A dynamite-scale visual in place of the siege bomb's.
        shot.Effects[1] = "fx_dynamite_explosion";

        shot.EffectScale = 0.45f;
        return shot;
    }

    /// <summary>
    /// A shot's burst leaves no crater (see <see cref="NoCrater"/>).
    /// </summary>
    private static KwShot Shot(string name, string ball, int powder, float blunt,
        KwBurst burst)
    {
        var shot = new KwShot(name)
        {
            Projectile = Ball,
            Wears = ball,
            Life = 6,
            Damage = new HitData.DamageTypes { m_blunt = blunt },
            Structures = OnStructures,
            Burst = burst,
            Finish = NoCrater,
            Dives = true
        };

        shot.Ammo.Add(ball);
        shot.Charge.Add(("BS_BlackPowder", powder));
        // Replaces whatever effects the shot started with; LargeShot depends on this order.
        shot.Effects.Clear();
        shot.Effects.AddRange(new[] { Bang, "fx_siegebomb_explosion" });
        return shot;
    }

    /// <summary>
    /// Clears what the projectile's hit area would spawn on terrain.
    /// </summary>
    private static void NoCrater(GameObject projectile)
    {
        var main = projectile.GetComponent<Projectile>();
        // Either step may be missing; then nothing is changed.
        var hit = main != null && main.m_spawnOnHit != null
            ? main.m_spawnOnHit.GetComponent<Aoe>()
            : null;

        if (hit != null)
        {
            hit.m_spawnOnHitTerrain = null;
        }
    }

    /// <summary>
    /// A burst in the siege bomb's area with the given radius, damage and push.
    /// </summary>
    private static KwBurst Burst(float radius, float blunt, float fire, float push) => new()
    {
        Area = Blast,
        Radius = radius,
        Damage = new HitData.DamageTypes { m_blunt = blunt, m_fire = fire },
        Push = push
    };
}
