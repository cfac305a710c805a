using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Spreads a shot that struck this ship along its path. Each kind of part
/// the shot hit is charged by its own taker at the tier of the timbers
/// holding it. The shares the takers leave fold into one blow on the ship's
/// own <c>WearNTear</c>. A shot another client delivers rides this ship's
/// <see cref="ZNetView"/> to its owner.
/// </summary>
public sealed class KwShipHitRouter : MonoBehaviour
{
    /// <summary>The timber a hull collider is tagged as.</summary>
    public const string Hull = "hull";
    /// <summary>A deck's answer, and the name of its box.</summary>
    public const string Deck = "deck";
    /// <summary>A cabin's answer.</summary>
    public const string Cabin = "cabin";
    /// <summary>The guardrail's answer.</summary>
    public const string Rail = "rail";
    /// <summary>A mast's tag.</summary>
    public const string Mast = "mast";
    /// <summary>A yard's tag.</summary>
    public const string Yard = "yard";
    /// <summary>A sail's tag.</summary>
    public const string Sail = "sail";
    /// <summary>A cap's tag.</summary>
    public const string Cap = "cap";
    /// <summary>A bowsprit's tag.</summary>
    public const string Bowsprit = "bowsprit";
    /// <summary>A rudder blade's answer.</summary>
    public const string Rudder = "rudder";
    /// <summary>Anything else fixed to the ship.</summary>
    public const string Fitting = "fitting";
    /// <summary>Anything riding on the deck.</summary>
    public const string Rider = "rider";
    /// <summary>A living body.</summary>
    public const string Character = "character";

    /// <summary>The RPC a shot travels on to the ship's owner.</summary>
    public const string ShotRpc = "KW_ShipShot";

    /// <summary>
    /// Each tag's taker. A new hit kind is one entry: collider tag on the
    /// map, taker here.
    /// </summary>
    private static readonly Dictionary<string, Func<KwShipHitRouter, KwShipHit, float>> Takers = new();

    /// <summary>Register a hit kind's taker.</summary>
    public static void Register(string kind, Func<KwShipHitRouter, KwShipHit, float> take)
    {
        // Registering a kind that already has a taker replaces it, so the last registration for a
        // tag wins.
        Takers[kind] = take;
    }

    /// <summary>
    /// Installing the built-in takers in the static constructor means they are present before any
    /// router routes a shot, and a later Register call overrides them.
    /// </summary>
    static KwShipHitRouter()
    {
        KwShipHitTakers.Install();
    }

    /// <summary>Whether a shot is being routed through a ship's takers right now.</summary>
    internal static bool Routing { get; private set; }

    /// <summary>
    /// Tag a ship-timber collider as the kind of part it is and where it
    /// sits in the blueprint.
    /// </summary>
    public static void Tag(GameObject holder, string kind, int piece, int part = -1)
    {
        // Reusing an existing marker means tagging the same holder again overwrites its kind,
        // piece and part rather than stacking markers.
        KwShipHitPart marker = holder.GetComponent<KwShipHitPart>() ?? holder.AddComponent<KwShipHitPart>();
        (marker.Kind, marker.Piece, marker.Part) = (kind, piece, part);
    }

    /// <summary>This ship's plank-map, read off the board.</summary>
    public KwBlueprint Blueprint { get; private set; }

    /// <summary>This ship's own view, whose ownership speaks every blow.</summary>
    public ZNetView View { get; private set; }

    /// <summary>Whether this client owns the ship — who patches the wear.</summary>
    public bool Owner => View != null && View.IsValid() && View.IsOwner();

    /// <summary>This ship's own wear.</summary>
    public WearNTear Wear { get; private set; }

    /// <summary>This ship's rigidbody: the hit's ship-local frame is its own.</summary>
    public Rigidbody Body { get; private set; }

    /// <summary>This ship's holes, opened where a shot passes through a wall.</summary>
    public KwHullHoles Holes { get; private set; }

    /// <summary>This ship's hull part map, built from the blueprint on first use.</summary>
    internal KwHullPartMap Map => map ?? (map = KwHullPartMap.Of(Blueprint));

    KwHullPartMap map;
    float health;

    /// <summary>Add a share to the blow the ship's own wear takes.</summary>
    public void Health(KwShipHit hit, float share)
    {
        // Negative shares are dropped, so a taker can never heal the ship's wear through this sum.
        health += Mathf.Max(0f, share);
    }

    /// <summary>
    /// A hit's outward face in world space: the struck plank's normal, or
    /// the given facing where no plank was struck.
    /// </summary>
    public Vector3 Face(Vector3 point, Vector3 facing)
    {
        // Without a body or blueprint there is no ship-local frame to map the point into, so the
        // caller's facing stands.
        if (Body == null || Blueprint == null) return facing;
        Matrix4x4 frame = Matrix4x4.TRS(Body.position, Body.rotation, Vector3.one);
        Matrix4x4 local = frame.inverse;
        // The map works in ship-local space: point and facing go in through the inverse frame, and
        // the plank normal comes back out through the forward frame.
        if (!Map.Struck(local.MultiplyPoint3x4(point), local.MultiplyVector(facing), out _, out _,
            out Vector3 normal)) return facing;
        return frame.MultiplyVector(normal);
    }

    /// <summary>Ship-local bounds, with room above the deck for the masts.</summary>
    public Bounds Bounds { get; private set; }

    /// <summary>The ship's summed length, beam and depth: how far a shot's ray reaches.</summary>
    public float Size { get; private set; }

    /// <summary>The blunt-force scale of the shot being routed.</summary>
    internal float Plain { get; private set; } = 1f;

    /// <summary>
    /// Add the router to a ship and register the RPC a delivered shot
    /// arrives on.
    /// </summary>
    public static KwShipHitRouter Add(Transform ship, KwBlueprint blueprint, KwHullHoles holes, KwBpHull hull)
    {
        // The router is made before its properties are set, so Bounds, Size and the references are
        // all filled before the method returns.
        var router = ship.gameObject.AddComponent<KwShipHitRouter>();
        // Hull depth, then freeboard, then a fixed allowance for the masts
        // above the deck.
        router.Bounds = new Bounds(
            new Vector3(0f, hull.Keel + hull.Depth / 2f + 1.5f,
                (hull.Fore + hull.Aft) / 2f),
            new Vector3(hull.Beam + 0.4f, hull.Depth + 3f, hull.Length + 0.4f));
        // Size is a sum, not a diagonal: a hull 20 long, 6 wide and 4 deep gives 30, and the trace
        // then reaches 32 past the point.
        router.Size = hull.Length + hull.Beam + hull.Depth;
        (router.Blueprint, router.Holes, router.View) =
            (blueprint, holes, ship.GetComponent<ZNetView>());
        (router.Wear, router.Body) =
            (ship.GetComponent<WearNTear>(), ship.GetComponent<Rigidbody>());
        // A shot another client delivers rides the view the ship already owns.
        if (router.View != null && router.View.IsValid())
        {
            // The RPC is only registered on a valid view; a ship added without one never receives
            // delivered shots.
            router.View.Register(ShotRpc, (long _, ZPackage package) =>
                PatchGuard.Guard.Run("Broadside ship shot", () => router.Arrived(package)));
        }
        return router;
    }

    void OnDestroy()
    {
        // Unregistering on destroy keeps the view from calling into a destroyed router.
        if (View != null && View.IsValid()) View.Unregister(ShotRpc);
    }

    /// <summary>The owner routes a delivered shot; anyone else passes a first delivery on once.</summary>
    void Arrived(ZPackage package)
    {
        // A package that fails to read yields null and the shot is dropped.
        KwShipShotData data = KwShipShotData.Read(package);
        if (data == null || View == null || !View.IsValid()) return;
        // A non-owner forwards only a first-hop shot, written as hop 1, so a shot can be relayed
        // at most once and cannot bounce between clients.
        if (Owner) Route(data);
        else if (data.Hops == 0) View.InvokeRPC(ShotRpc, data.Write(1));
    }

    /// <summary>
    /// Spread a delivered shot along its path through this ship: each met
    /// part's taker spends the shot's energy, and the shares they leave fold
    /// into one blow on the ship's own wear.
    /// </summary>
    internal void Route(KwShipShotData shot)
    {
        // The shot's point and way are ship-local, so without a body there is no frame to place
        // them in; without wear there is nothing to take the blow.
        if (Wear == null || Body == null || Blueprint == null) return;
        Matrix4x4 frame = Matrix4x4.TRS(Body.position, Body.rotation, Vector3.one);
        Vector3 point = frame.MultiplyPoint3x4(shot.Point);
        Vector3 way = frame.MultiplyVector(shot.Way).normalized;
        float damage = KwShipHitEnergy.Structure(shot.Hit, Wear.m_damages);
        float energy = KwShipHitEnergy.Start(damage, shot.Speed, shot.Range);
        List<KwShipHitMeet> path = KwShipHitTrace.Through(this, point, way, shot.Hit.m_attacker);
        // The sum is reset for each shot because takers add to it during the walk and TakeHealth
        // spends it afterwards.
        health = 0f;
        float blunt = shot.Plain;
        Plain = blunt;
        // Routing is raised only around the walk and always cleared in finally, even if a taker or
        // the after-step throws.
        Routing = true;
        try
        {
            (Vector3 at, float left, bool spent) = KwShipHitWalk.Walk(path, point, way, damage, energy,
                shot.Hit, Take);
            // A shot whose path met nothing still charges one full share, so the ship's wear is
            // never skipped on a miss.
            health += path.Count == 0 ? 1f : 0f;
            // A spent shot hands on no energy to the after-step.
            KwShipHitAfter.End(this, shot, at, way, spent ? 0f : left, energy);
            // The blow lands at the first meet when there is one, else at the shot's point.
            TakeHealth(shot.Hit, path.Count > 0 ? path[0].Point : point, way);
        }
        finally { Routing = false; }
    }

    /// <summary>A meet for its own kind's taker: the share it took.</summary>
    float Take(KwShipHit hit)
    {
        // An unregistered kind such as a mast or rudder falls back to the default charge for its
        // kind.
        if (!Takers.TryGetValue(hit.Kind, out Func<KwShipHitRouter, KwShipHit, float> take))
            return KwShipHitEnergy.Default(hit.Kind, hit.Energy);
        // A throwing taker is logged and replaced by the default charge, so one failing kind does
        // not abort the rest of the path.
        try { return take(this, hit); }
        catch (Exception error)
        {
            Log.Warn($"Broadside: a shot's {hit.Kind} taker failed: {error.Message}");
            return KwShipHitEnergy.Default(hit.Kind, hit.Energy);
        }
    }

    /// <summary>Deal the gathered shares as one blow on the ship's own wear.</summary>
    void TakeHealth(HitData shot, Vector3 at, Vector3 way)
    {
        // Nothing is dealt when no taker added a positive share.
        if (health <= 0f || Wear == null) return;
        // The blow is a clone so scaling its damage leaves the shot's own HitData unchanged for
        // later use.
        HitData blow = shot.Clone();
        // Modify scales every damage type; a sum of 1.6, for example from an entry wall plus an
        // exit wall, deals 1.6 times the shot.
        blow.m_damage.Modify(health);
        (blow.m_point, blow.m_dir) = (at, way);
        Wear.Damage(blow);
    }
}
