using UnityEngine;

namespace Broadside;

// How much a shot carries into a hull, what the hull takes out of it, and what it has left on
// the far side.
public static class KwShipHitEnergy
{
    public const float HeavyBlunt = 50f;
    public const float HeavyPierce = 300f;

    // The speed a shot's damage is reckoned at, and the range over which it falls off.
    public const float Reference = 48f;
    public const float Slowing = 45f;

    // What a plank, a deck and a cabin wall each take out of a shot, and how much more for each
    // tier of wood.
    public const float Planking = 35f;
    public const float Decking = 22f;
    public const float CabinWall = 25f;
    public const float PerTier = 0.05f;

    // The most an angled meet thickens a wall by.
    public const float Slant = 3f;

    // A heavy shot: a strong blunt or a very strong pierce.
    public static bool Heavy(HitData.DamageTypes damage) => damage.m_blunt >= HeavyBlunt || damage.m_pierce >= HeavyPierce;

    // What the shot has left of itself where the outer side of the hull meets it: its damage
    // through the resistance its own nature gives away.
    public static float Structure(HitData hit, HitData.DamageModifiers resistances)
    {
        HitData left = hit.Clone();
        left.ApplyResistance(resistances, out _);
        return Mathf.Max(0f, left.GetTotalPhysicalDamage());
    }

    // Its damage scaled by the square of its speed against the reference, and falling off with range.
    public static float Start(float damage, float speed, float range)
    {
        // Speed counts only between 0.3 and 1.6 of Reference; at or under 0.1 it is taken as
        // Reference. At 24 speed and range 45: 0.25 times e^-1, about 9% of damage.
        float pace = speed > 0.1f ? Mathf.Clamp(speed / Reference, 0.3f, 1.6f) : 1f;
        return damage * pace * pace * Mathf.Exp(-Mathf.Max(0f, range) / Slowing);
    }

    // What a meet's own strength is written in: its flat plank, its deck or its cabin wall,
    // thicker for each tier of the wood it is made of, and thicker again when the meet comes on at
    // an angle rather than square on.
    public static float Wall(string kind, float tier, Vector3 normal, Vector3 way)
    {
        float thick = kind == "deck" ? Decking : kind == "cabin" ? CabinWall : Planking;
        float square = Mathf.Abs(Vector3.Dot(normal.normalized, way.normalized));
        // A glancing meet costs more, capped at three times: at tier 2 a plank met square costs 35
        // times 1.1, 38.5; met at 20 degrees off the face, 115.5.
        return thick * (1f + PerTier * Mathf.Max(0f, tier)) / Mathf.Max(1f / 3f, square);
    }

    // What a piece with no wall of its own of that kind stops a weapon round with.
    public static float Default(string kind, float energy)
    {
        float spend = kind switch
        {
            "mast" => 60f,
            "yard" => CabinWall,
            "cap" => 20f,
            "bowsprit" => 40f,
            "rudder" => 30f,
            "fitting" => 15f,
            "sail" => 0f,
            _ => Planking,
        };
        // A piece never takes more than the energy the shot brings; sails take none.
        return Mathf.Min(energy, spend);
    }

    // What runs on the far side once it has paid what is owed: its full speed where it had all of
    // its own damage left to carry it, down as what it comes out with carries less of it.
    public static float SpeedLeft(float speed, float left, float energy)
    {
        // A zero, negative or NaN energy gives no speed at all.
        if (!(energy > 0f)) return 0f;
        // Speed goes by the square root of the share kept, since energy runs with speed squared: a
        // quarter left gives half speed.
        return speed * Mathf.Sqrt(Mathf.Clamp01(left / energy));
    }
}
