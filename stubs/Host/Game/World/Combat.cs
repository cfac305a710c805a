// Stand-in for the game's hits, projectiles, area damage and creature sight: plain, written from what the plug-in calls; damage sums, resistances and flight really work.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible { }

public interface IHitProjectile
{
    bool OnProjectileHit(Character owner, ItemDrop.ItemData weapon, Projectile projectile, Collider collider, Vector3 hitPoint, bool water, Vector3 normal);
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Crossbows }
}

public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, AshlandsOcean }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => this;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + GetTotalPhysicalDamage() + GetTotalElementalDamage() + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public static float Factor(DamageModifier mod) => mod switch
        {
            DamageModifier.Resistant => 0.5f,
            DamageModifier.VeryResistant => 0.25f,
            DamageModifier.SlightlyResistant => 0.75f,
            DamageModifier.Weak => 1.5f,
            DamageModifier.VeryWeak => 2f,
            DamageModifier.SlightlyWeak => 1.25f,
            DamageModifier.Immune or DamageModifier.Ignore => 0f,
            _ => 1f
        };
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public short m_toolTier;
    public bool m_dodgeable;
    public bool m_blockable;
    public int m_statusEffectHash;
    public byte m_itemWorldLevel;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public ZDOID m_attacker;
    public Collider m_hitCollider;

    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        m_damage.m_blunt *= DamageModifiers.Factor(modifiers.m_blunt);
        m_damage.m_slash *= DamageModifiers.Factor(modifiers.m_slash);
        m_damage.m_pierce *= DamageModifiers.Factor(modifiers.m_pierce);
        m_damage.m_chop *= DamageModifiers.Factor(modifiers.m_chop);
        m_damage.m_pickaxe *= DamageModifiers.Factor(modifiers.m_pickaxe);
        m_damage.m_fire *= DamageModifiers.Factor(modifiers.m_fire);
        m_damage.m_frost *= DamageModifiers.Factor(modifiers.m_frost);
        m_damage.m_lightning *= DamageModifiers.Factor(modifiers.m_lightning);
        m_damage.m_poison *= DamageModifiers.Factor(modifiers.m_poison);
        m_damage.m_spirit *= DamageModifiers.Factor(modifiers.m_spirit);
        // significantModifier is always Normal here, whatever factors were applied; the game's
        // HitData reports the modifier that most changed the hit's damage.
        significantModifier = DamageModifier.Normal;
    }

    public void Serialize(ref ZPackage pkg)
    {
        DamageTypes d = m_damage;
        foreach (float v in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit, m_pushForce, m_backstabBonus, m_staggerMultiplier })
            pkg.Write(v);
        pkg.Write((int)m_toolTier);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_statusEffectHash);
        pkg.Write(m_attacker);
        pkg.Write((int)m_skill);
        pkg.Write((int)m_hitType);
        pkg.Write((int)m_itemWorldLevel);
        pkg.Write(m_dodgeable);
        pkg.Write(m_blockable);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle(); m_damage.m_blunt = pkg.ReadSingle(); m_damage.m_slash = pkg.ReadSingle();
        m_damage.m_pierce = pkg.ReadSingle(); m_damage.m_chop = pkg.ReadSingle(); m_damage.m_pickaxe = pkg.ReadSingle();
        m_damage.m_fire = pkg.ReadSingle(); m_damage.m_frost = pkg.ReadSingle(); m_damage.m_lightning = pkg.ReadSingle();
        m_damage.m_poison = pkg.ReadSingle(); m_damage.m_spirit = pkg.ReadSingle();
        m_pushForce = pkg.ReadSingle();
        m_backstabBonus = pkg.ReadSingle();
        m_staggerMultiplier = pkg.ReadSingle();
        m_toolTier = (short)pkg.ReadInt();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_statusEffectHash = pkg.ReadInt();
        m_attacker = pkg.ReadZDOID();
        m_skill = (Skills.SkillType)pkg.ReadInt();
        m_hitType = (HitType)pkg.ReadInt();
        m_itemWorldLevel = (byte)pkg.ReadInt();
        m_dodgeable = pkg.ReadBool();
        m_blockable = pkg.ReadBool();
    }
}

public class Projectile : MonoBehaviour, IProjectile
{
    public ZNetView m_nview;
    public GameObject m_visual;
    public HitData.DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public float m_aoe;
    public float m_attackForce;
    public float m_gravity;
    public float m_drag;
    public float m_ttl = 4f;
    public float m_hitNoise = 50f;
    public string m_statusEffect = "";
    public bool m_bounce;
    public bool m_canHitWater;
    public bool m_didHit;
    public bool m_doOwnerRaytest;
    public bool m_groundHitOnly;
    public bool m_staticHitOnly;
    public bool m_hitFriendly = true;
    public bool m_hitMidFlight;
    public bool m_hitOwner;
    public bool m_respawnItemOnHit;
    public bool m_spawnOnTtl;
    public bool m_projectileReturn;
    public bool m_projectilesInheritHitData;
    public bool m_onlySpawnedProjectilesDealDamage;
    public bool m_divideDamageBetweenProjectiles;
    public bool m_spawnOnTerrain = true;
    public bool m_spawnOnWearNTear = true;
    public bool m_spawnOnCharacters = true;
    public bool m_spawnProjectileNewVelocity;
    public bool m_spawnProjectileHemisphereDir;
    public float m_spawnProjectileMinVel = 2f;
    public float m_spawnProjectileMaxVel = 15f;
    public float m_spawnProjectileRandomDir;
    public float m_spawnOnHitChance = 1f;
    public int m_spawnCount = 1;
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public EffectList m_spawnOnHitEffects = new EffectList();
    public Vector3 m_vel;
    public Vector3 m_startPoint;
    public Character m_owner;
    public HitData m_originalHitData;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public float m_rayRadius;
    public float m_age;
    public static readonly Collider[] s_hits = new Collider[256];

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitNoise = hitNoise;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        m_startPoint = transform.position;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_attackForce = hitData.m_pushForce;
            m_skill = hitData.m_skill;
        }
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    public void FixedUpdate()
    {
        if (m_didHit || m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        m_age += dt;
        if (m_age > m_ttl)
        {
            UnityEngine.Object.Destroy(gameObject);
            return;
        }
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        m_vel -= m_vel * Mathf.Clamp01(m_drag * dt);
        Vector3 step = m_vel * dt;
        // The only hit test is a thin ray along this frame's step. m_rayRadius is ignored, though
        // the game's projectile sweeps a sphere of that radius. m_bounce is also ignored, so any
        // hit ends the flight instead of bouncing.
        if (step.sqrMagnitude > 0f && Physics.Raycast(from, step.normalized, out RaycastHit hit, step.magnitude,
            Physics.DefaultRaycastLayers & ~LayerMask.GetMask("Water"), QueryTriggerInteraction.Ignore))
        {
            OnHit(hit.collider, hit.point, false, hit.normal);
            if (m_didHit) return;
        }
        Vector3 to = from + step;
        float water = Floating.GetLiquidLevel(to, 1f, LiquidType.All);
        if (m_canHitWater && to.y < water && from.y >= water)
        {
            OnHit(null, new Vector3(to.x, water, to.z), true, Vector3.up);
            return;
        }
        transform.position = to;
        if (m_vel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_vel);
    }

    public static GameObject FindHitObject(Collider collider)
    {
        IDestructible destructible = collider.GetComponentInParent<IDestructible>();
        if (destructible != null) return (destructible as Component).gameObject;
        if (collider.attachedRigidbody != null) return collider.attachedRigidbody.gameObject;
        return collider.gameObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        // No target filter runs before damage, so the owner and friendly characters are hit
        // regardless of m_hitOwner and m_hitFriendly; the game's projectile skips targets those
        // settings rule out.
        GameObject hit = collider != null ? FindHitObject(collider) : null;
        bool hitCharacter = false;
        bool didDamage = false;
        if (hit != null)
        {
            foreach (IHitProjectile taker in collider.GetComponents<IHitProjectile>())
                taker.OnProjectileHit(m_owner, m_weapon, this, collider, hitPoint, water, normal);
            IDestructible destructible = hit.GetComponent<IDestructible>();
            if (destructible != null && m_aoe <= 0f)
            {
                HitData data = MakeHit(hitPoint, collider);
                if (destructible is Character character)
                {
                    hitCharacter = true;
                    character.Damage(data);
                }
                else if (destructible is WearNTear wear) wear.Damage(data);
                didDamage = true;
            }
        }
        if (m_aoe > 0f) DoAOE(hitPoint, ref hitCharacter, ref didDamage);
        if (water) m_hitWaterEffects.Create(hitPoint, Quaternion.identity);
        else m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit != null && Random.value <= m_spawnOnHitChance)
            for (int i = 0; i < Mathf.Max(1, m_spawnCount); i++)
            {
                GameObject spawned = UnityEngine.Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.LookRotation(m_vel.sqrMagnitude > 0f ? m_vel : Vector3.forward));
                if (m_spawnProjectileNewVelocity)
                {
                    Vector3 dir = Vector3.Lerp(m_vel.normalized, Random.onUnitSphere, m_spawnProjectileRandomDir).normalized;
                    spawned.GetComponent<IProjectile>()?.Setup(m_owner, dir * Random.Range(m_spawnProjectileMinVel, m_spawnProjectileMaxVel), m_hitNoise, null, null, null);
                }
                spawned.GetComponent<Aoe>()?.Setup(m_owner, m_vel, m_hitNoise, null, null, null);
            }
        m_didHit = true;
        UnityEngine.Object.Destroy(gameObject);
    }

    public HitData MakeHit(Vector3 point, Collider collider) => new HitData
    {
        m_damage = m_damage,
        m_pushForce = m_attackForce,
        m_skill = m_skill,
        m_point = point,
        m_dir = m_vel.normalized,
        m_hitCollider = collider,
        m_attacker = m_owner != null ? m_owner.GetZDOID() : default,
        m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode()
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAOE(Vector3 hitPoint, ref bool hitCharacter, ref bool didDamage)
    {
        int count = Physics.OverlapSphereNonAlloc(hitPoint, m_aoe, s_hits);
        for (int i = 0; i < count; i++)
        {
            Collider collider = s_hits[i];
            GameObject hit = FindHitObject(collider);
            IDestructible destructible = hit != null ? hit.GetComponent<IDestructible>() : null;
            if (destructible is Character character)
            {
                character.Damage(MakeHit(collider.ClosestPoint(hitPoint), collider));
                hitCharacter = didDamage = true;
            }
            else if (destructible is WearNTear wear)
            {
                wear.Damage(MakeHit(collider.ClosestPoint(hitPoint), collider));
                didDamage = true;
            }
        }
    }
}

public class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public float m_attackForce;
    public string m_statusEffect = "";
    public bool m_useAttackSettings = true;
    public Collider m_useCollider;
    public bool m_hitFriendly = true;
    public bool m_hitOwner;
    public Character m_owner;
    public Vector3 m_vel;
    public bool m_done;
    public GameObject m_spawnOnHitTerrain;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
    }

    public void Update()
    {
        if (m_done) return;
        m_done = true;
        CheckHits();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckHits()
    {
        int count = Physics.OverlapSphereNonAlloc(transform.position, m_radius, Projectile.s_hits);
        for (int i = 0; i < count; i++)
        {
            Collider collider = Projectile.s_hits[i];
            GameObject hit = Projectile.FindHitObject(collider);
            IDestructible destructible = hit != null ? hit.GetComponent<IDestructible>() : null;
            if (destructible == null || !m_hitOwner && destructible is Character c && c == m_owner) continue;
            // The hit carries no status effect, and m_hitFriendly and m_useAttackSettings are
            // ignored; the game's Aoe applies its m_statusEffect to what it hits.
            HitData data = new HitData
            {
                m_damage = m_damage,
                m_pushForce = m_attackForce,
                m_point = collider.ClosestPoint(transform.position),
                m_dir = (hit.transform.position - transform.position).normalized,
                m_hitCollider = collider,
                m_attacker = m_owner != null ? m_owner.GetZDOID() : default
            };
            if (destructible is Character character) character.Damage(data);
            else if (destructible is WearNTear wear) wear.Damage(data);
        }
    }
}

public class BaseAI : MonoBehaviour
{
    public static int m_viewBlockMask = ~0;
    public Character m_character;
    public float m_viewRange = 50f;
    public bool m_mistVision;
    public bool m_alerted;
    public bool m_aggravatable;

    public void Awake() => m_character = GetComponent<Character>();

    public bool IsAlerted() => m_alerted;
    public bool IsAggravatable() => m_aggravatable;
    /// <summary>
    /// Enmity here is just player against non-player; the game's BaseAI compares the two
    /// characters' factions and tamed state.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a != null && b != null && a != b && a.IsPlayer() != b.IsPlayer();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget(StaticTarget target)
    {
        if (target == null || m_character == null) return false;
        Vector3 eye = m_character.m_eye.position;
        Vector3 aim = target.GetCenter();
        if (Vector3.Distance(eye, aim) > m_viewRange) return false;
        return !Physics.Raycast(eye, (aim - eye).normalized, Vector3.Distance(eye, aim), m_viewBlockMask);
    }
}

public class StaticTarget : MonoBehaviour
{
    public bool m_haveCenter;
    public Vector3 m_localCenter;

    public Vector3 GetCenter() => m_haveCenter ? transform.TransformPoint(m_localCenter) : transform.position;

    /// <summary>
    /// The point argument is ignored and the centre is returned; the game's StaticTarget returns
    /// the nearest point on its colliders.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 FindClosestPoint(Vector3 point) => GetCenter();
}

public class Attack
{
    public float m_staggerMultiplier = 1f;
}
