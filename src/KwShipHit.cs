using HarmonyLib;
using UnityEngine;

namespace Broadside;

// A landing on the ship's parts: what was hit, where the shot met it and at what angle, and how
// much it carried—damage and energy.
public sealed class KwShipHit
{
    internal KwShipHit(KwShipHitMeet meet, Vector3 direction, float damage, float energy, bool entry, HitData shot)
    {
        Point = meet.Point;
        Normal = meet.Normal;
        Collider = meet.Collider;
        Kind = meet.Kind;
        Piece = meet.Piece;
        Part = meet.Part;
        Direction = direction;
        Damage = damage;
        Energy = energy;
        Entry = entry;
        Shot = shot;
        Attacker = shot.m_attacker;
    }

    public Vector3 Point { get; }
    public Vector3 Direction { get; }
    public Vector3 Normal { get; }
    public float Damage { get; }
    public float Energy { get; }

    // What is left of its damage, as a share of it.
    public float Share => Damage > 0 ? Mathf.Clamp01(Energy / Damage) : 0f;

    public Collider Collider { get; }
    public string Kind { get; }
    public int Piece { get; }
    public int Part { get; }
    public bool Entry { get; }
    public ZDOID Attacker { get; }
    public HitData Shot { get; }
}

// One collider answering for what it is: which of the boat's own pieces and fittings it is.
public sealed class KwShipHitPart : MonoBehaviour
{
    public string Kind = "fitting";
    public int Piece = -1;
    public int Part = -1;
}

// One meet between a shot and the ship it hits: which collider answered and where.
public readonly struct KwShipHitMeet
{
    public KwShipHitMeet(Collider collider, Vector3 point, Vector3 normal, float distance, string kind, int piece, int part, Object owner)
    {
        Collider = collider; Point = point; Normal = normal; Distance = distance;
        Kind = kind; Piece = piece; Part = part; Owner = owner;
    }

    public Collider Collider { get; }
    public Vector3 Point { get; }
    public Vector3 Normal { get; }
    public float Distance { get; }
    public string Kind { get; }
    public int Piece { get; }
    public int Part { get; }
    public Object Owner { get; }

    /// <summary>
    /// Two meets are the same part when kind, piece, part and owner all match, whatever the point
    /// or distance.
    /// </summary>
    public bool Same(KwShipHitMeet other) => Kind == other.Kind && Piece == other.Piece && Part == other.Part && Owner == other.Owner;
}

// What runs once a shot has ended inside the ship: what keeps coming out the other side at the
// speed that was left, or a burst from a shot that came to rest against a piece.
public static class KwShipHitAfter
{
    // Past the mesh the shot leaves through, and back from where it came to rest.
    private const float Clear = 0.4f;
    private const float Rest = 0.15f;

    // The least of the shot that is still the one flying on.
    private const float LeastShare = 0.25f;

    public static void End(KwShipHitRouter ship, KwShipShotData shot, Vector3 at, Vector3 way, float left, float energy)
    {
        // Shots with no known prefab, or with a prefab that has no Projectile, end here with no
        // burst or fly-on.
        GameObject prefab = ZNetScene.instance != null && shot.Prefab != 0 ? ZNetScene.instance.GetPrefab(shot.Prefab) : null!;
        Projectile kind = prefab != null ? prefab.GetComponent<Projectile>() : null!;
        if (kind == null) return;
        Character? shooter = Shooter(shot.Hit.m_attacker);

        if (left <= 0f)
        {
            // Pulled back along the way by Rest so the burst spawns outside the piece it stopped
            // in.
            Burst(kind, at - way * Rest, way, shot.Speed, shooter);
            return;
        }
        // The shell flying on keeps at least a quarter of its damage, even when little energy is
        // left.
        FlyOn(prefab, Out(ship, at, way, shot.Speed), way, KwShipHitEnergy.SpeedLeft(shot.Speed, left, energy),
            Mathf.Max(LeastShare, left / energy), shooter);
    }

    private static Character? Shooter(ZDOID attacker)
    {
        GameObject? who = attacker != ZDOID.None && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(attacker) : null;
        return who != null ? who.GetComponent<Character>() : null;
    }

    // Nothing flies out this side: from wherever the shot came to rest, the burst it would have set
    // off where it ended.
    private static void Burst(Projectile kind, Vector3 at, Vector3 way, float speed, Character? shooter)
    {
        // A chance below one is rolled; at one or above the burst always happens.
        if (kind.m_spawnOnHit == null || (kind.m_spawnOnHitChance < 1f && Random.value > kind.m_spawnOnHitChance)) return;
        // At least one spawn, even when the spawn count is zero.
        for (int i = 0; i < Mathf.Max(1, kind.m_spawnCount); i++)
        {
            GameObject spawned = Object.Instantiate(kind.m_spawnOnHit, at, Quaternion.LookRotation(way));
            Vector3 dir = Vector3.Lerp(way, Random.onUnitSphere, kind.m_spawnProjectileRandomDir).normalized;
            float vel = kind.m_spawnProjectileNewVelocity ? Random.Range(kind.m_spawnProjectileMinVel, kind.m_spawnProjectileMaxVel) : speed;
            spawned.GetComponentInChildren<IProjectile>()?.Setup(shooter, dir * vel, kind.m_hitNoise, null, null, null);
        }
        kind.m_spawnOnHitEffects.Create(at, Quaternion.identity);
    }

    // The shot the hull left behind, on a fresh shell from its own prefab, its damage scaled to what
    // it had left of itself.
    private static void FlyOn(GameObject prefab, Vector3 from, Vector3 way, float speed, float share, Character? shooter)
    {
        Projectile? on = Object.Instantiate(prefab, from, Quaternion.LookRotation(way)).GetComponent<Projectile>();
        if (on == null) return;
        // A hit noise of -1 is passed on to Setup as it stands.
        on.Setup(shooter, way * speed, -1f, null, null, null);
        on.m_damage.Modify(Mathf.Clamp01(share));
    }

    // Past the mesh the shot came out through, on its own way, with slack left for this
    // frame's own step.
    private static Vector3 Out(KwShipHitRouter ship, Vector3 at, Vector3 way, float speed)
    {
        Matrix4x4 to = Matrix4x4.TRS(ship.Body.position, ship.Body.rotation, Vector3.one);
        Vector3 inside = to.inverse.MultiplyPoint3x4(at);
        Vector3 dir = to.inverse.MultiplyVector(way);
        float far = Leave(ship.Bounds, inside, dir);
        // Leaves at the box edge, then Clear plus one physics step of travel further so the new
        // shell does not meet the hull again at once.
        return to.MultiplyPoint3x4(inside + dir * far) + way * (Clear + speed * Time.fixedDeltaTime);
    }

    // How far along from `from` the shot goes before it leaves the ship's bounds.
    private static float Leave(Bounds box, Vector3 from, Vector3 way)
    {
        float far = float.MaxValue;
        for (int a = 0; a < 3; a++)
        {
            // Axes the way barely moves along never bound the exit.
            if (Mathf.Abs(way[a]) < 1e-5f) continue;
            float wall = way[a] > 0f ? box.max[a] : box.min[a];
            far = Mathf.Min(far, (wall - from[a]) / way[a]);
        }
        // A start outside the box, or a way of all zeros, gives zero, so the shell leaves from the
        // point itself.
        return far != float.MaxValue && box.Contains(from) ? Mathf.Max(0f, far) : 0f;
    }
}
