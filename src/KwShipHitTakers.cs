using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The built-in hit takers: what each met kind answers, separate from the
/// pure rule (<see cref="KwShipHitEnergy"/>) and the body taking them
/// (<see cref="KwShipHitRouter"/>). A wall pays its builder's tier
/// (<see cref="KwShipHitEnergy.Wall"/>); fittings, riders and living bodies
/// take clamped amounts of the shot's energy.
/// </summary>
public static class KwShipHitTakers
{
    /// <summary>The share of the ship's blow a wall passed through charges when it is not the path's first.</summary>
    public const float ExitShare = 0.6f;

    /// <summary>The share a deck passed through charges when it is not the path's first.</summary>
    public const float DeckShare = 0.3f;

    /// <summary>The share a wall that stops a shot charges when it is not the path's first.</summary>
    public const float StopShare = 0.4f;

    /// <summary>A fitting's share of the ship's blow.</summary>
    public const float FittingShare = 0.1f;

    /// <summary>The most energy a fitting takes from a shot.</summary>
    public const float FittingTakes = 15f;

    /// <summary>The base energy a rider takes from a shot.</summary>
    public const float RiderTakes = 20f;

    /// <summary>The base energy a living body takes from a shot.</summary>
    public const float BodyTakes = 8f;

    /// <summary>
    /// Hull, deck and cabin are given the Wall taker first, and the rail taker comes last.
    /// </summary>
    public static void Install()
    {
        // A hull, a deck and a cabin all answer as walls.
        foreach (string kind in new[] { KwShipHitRouter.Hull, KwShipHitRouter.Deck, KwShipHitRouter.Cabin })
            KwShipHitRouter.Register(kind, Wall);
        KwShipHitRouter.Register(KwShipHitRouter.Fitting, Fitting);
        KwShipHitRouter.Register(KwShipHitRouter.Rider, Rider);
        KwShipHitRouter.Register(KwShipHitRouter.Character, Body);

        // Rails use their own taker from KwShipRails.
        KwShipHitRouter.Register(KwShipHitRouter.Rail, KwShipRails.Take);
    }

    static float Wall(KwShipHitRouter ship, KwShipHit hit)
    {
        // The face used for hole placement and tier cost is the struck plank's normal where the
        // map has one.
        Vector3 facing = Facing(hit);
        KwShipWallHit step = WallHit(hit.Kind, Tier(ship, hit.Piece), ship.Face(hit.Point, facing),
            hit.Direction, hit.Energy, hit.Damage, hit.Entry);
        // A pierced wall opens a hole of the step's radius; a stopped shot only wears it, against
        // the ship's health, or 1000 when the ship has no wear.
        if (step.Through) ship.Holes?.Pierce(hit.Point, facing, step.Radius);
        else ship.Holes?.Take(hit.Point, facing, step.Wear,
            ship.Wear != null ? ship.Wear.m_health : 1000f, true);
        ship.Health(hit, step.Share);
        return step.Takes;
    }

    /// <summary>
    /// A hit's outward face: the engine's own normal where it has one, else
    /// the way the shot ran.
    /// </summary>
    public static Vector3 Facing(KwShipHit hit)
    {
        // A normal with a squared length above 0.5 is treated as real; a zero normal from a ray
        // starting inside a collider falls back to the shot's direction.
        return hit.Normal.sqrMagnitude > 0.5f ? hit.Normal : hit.Direction;
    }

    /// <summary>The takers' pure decision behind <see cref="Wall"/>.</summary>
    /// <param name="normal">A face's outward normal, in ship space.</param>
    /// <param name="way">The direction the ray ran, ship space.</param>
    /// <param name="energy">The path's remaining energy.</param>
    /// <param name="damage">The ship's strike-energy figure.</param>
    /// <param name="entry">Whether the wall is the path's first meet.</param>
    public static KwShipWallHit WallHit(string kind, float tier, Vector3 normal, Vector3 way,
        float energy, float damage, bool entry)
    {
        float energies = KwShipHitEnergy.Wall(kind, tier, normal, way);
        // The shot passes only when its energy strictly exceeds the wall's cost; an exact tie
        // stops it.
        if (energy > energies)
        {
            // A pierced wall takes exactly its cost. The entry wall charges a full share, a later
            // deck 0.3 and a later wall 0.6, and only a later non-deck wall asks for an exit-sized
            // hole.
            return new KwShipWallHit(true, energies,
                entry ? 1f : kind == KwShipHitRouter.Deck ? DeckShare : ExitShare,
                KwHullDamage.Through(damage, !entry && kind != KwShipHitRouter.Deck), 0f);
        }

        // A stopped shot takes all of its remaining energy. The entry wall wears by the shot's
        // damage figure, and a later wall by the energy left.
        return new KwShipWallHit(false, energy, entry ? 1f : StopShare, 0f,
            entry ? damage : energy);
    }

    /// <summary>A fitting: its share of the ship's blow, and the clamped take.</summary>
    static float Fitting(KwShipHitRouter ship, KwShipHit hit)
    {
        // A fitting always adds a tenth of a share, whatever energy reaches it.
        ship.Health(hit, FittingShare);
        return Takes(KwShipHitRouter.Fitting, hit.Energy);
    }

    /// <summary>The clamps a ship's fittings and occupants answer with.</summary>
    public static float Takes(string kind, float energy) => Mathf.Min(energy, kind switch
    {
        KwShipHitRouter.Fitting => FittingTakes,
        KwShipHitRouter.Rider => RiderTakes + energy / 3f,
        _ => BodyTakes + energy / 10f,
    });

    /// <summary>
    /// Rider damage goes to the rider's own wear, never to the ship's, so the ship is not charged
    /// twice for it.
    /// </summary>
    static float Rider(KwShipHitRouter ship, KwShipHit hit)
    {
        WearNTear wear = hit.Collider != null ? hit.Collider.GetComponentInParent<WearNTear>() : null;
        if (wear != null && wear != ship.Wear) wear.Damage(Blow(hit, hit.Share));
        return Takes(KwShipHitRouter.Rider, hit.Energy);
    }

    /// <summary>The shot's share on a living body the shooter may hurt.</summary>
    static float Body(KwShipHitRouter ship, KwShipHit hit)
    {
        Character body = hit.Collider != null ? hit.Collider.GetComponentInParent<Character>() : null;
        Character shooter = Shooter(hit.Attacker);
        // The living body's share is scaled by the shot's blunt-force scale; bodies the shooter
        // may not hurt take nothing, yet the shot still loses energy to them.
        if (body != null && Hurts(shooter, body)) body.Damage(Blow(hit, ship.Plain * hit.Share));
        return Takes(KwShipHitRouter.Character, hit.Energy);
    }

    /// <summary>The meet's <see cref="HitData"/> with its damage cut to a share.</summary>
    static HitData Blow(KwShipHit hit, float share)
    {
        HitData blow = hit.Shot.Clone();  // Carries the attacker's HitDamage stats.
        blow.m_damage.Modify(share);
        // Push force is scaled with damage so a small share does not shove with the full shot.
        blow.m_pushForce *= share;
        (blow.m_point, blow.m_dir, blow.m_hitCollider) = (hit.Point, hit.Direction, hit.Collider);
        return blow;
    }

    /// <summary>
    /// Whether this shooter's shot hurts this body: with no shooter only
    /// non-players are hurt, a shooter never hurts itself, and otherwise
    /// enemies, aggravatable creatures a player hits, and anyone a player
    /// with PVP enabled hits.
    /// </summary>
    static bool Hurts(Character shooter, Character body)
    {
        // A shot with no live shooter hurts only non-players.
        if (shooter == null) return !body.IsPlayer();
        if (shooter == body) return false;
        return BaseAI.IsEnemy(shooter, body) ||
               (body.GetBaseAI() != null && body.GetBaseAI().IsAggravatable() && shooter.IsPlayer()) ||
               (shooter.IsPlayer() && shooter.IsPVPEnabled());
    }

    /// <summary>The attacker's live character, if any.</summary>
    static Character Shooter(ZDOID attacker)
    {
        // An attacker that is not loaded on this client gives no shooter, which then counts as no
        // shooter in Hurts.
        GameObject instance = attacker != ZDOID.None && ZNetScene.instance != null
            ? ZNetScene.instance.FindInstance(attacker) : null;
        return instance != null ? instance.GetComponent<Character>() : null;
    }

    /// <summary>A piece's tier: the index of its biome on <see cref="KwBiomeTiers.All"/>, zero where unknown.</summary>
    public static float Tier(KwShipHitRouter ship, int piece) => piece < 0
        || ship.Blueprint == null || piece >= ship.Blueprint.Pieces.Count
        ? 0f
        : Mathf.Max(0, new List<KwBiomeTier>(KwBiomeTiers.All)
            .IndexOf(KwBiomeTiers.Of(ship.Blueprint.Pieces[piece].Data)));
}

/// <summary>What a wall meet decided: whether the shot passed, what it took, and what the wall bears.</summary>
public readonly struct KwShipWallHit
{
    public KwShipWallHit(bool through, float takes, float share, float radius, float wear)
    {
        Through = through;
        Takes = takes;
        Share = share;
        Radius = radius;
        Wear = wear;
    }

    /// <summary>Whether the shot passed through the wall.</summary>
    public bool Through { get; }

    /// <summary>The energy the wall took from the shot.</summary>
    public float Takes { get; }

    /// <summary>The wall's share of the ship's blow.</summary>
    public float Share { get; }

    /// <summary>The radius of the hole a passing shot opens.</summary>
    public float Radius { get; }

    /// <summary>The wear a stopped shot leaves on the wall.</summary>
    public float Wear { get; }
}
