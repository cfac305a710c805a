using UnityEngine;

namespace Broadside;

/// <summary>Carries a trawl catch around the deck with the ship.</summary>
public sealed class KwTrawlDeck : MonoBehaviour
{
    public const string ShipKey = "bs_catch_ship";
    public const string PosKey = "bs_catch_pos";
    public const string RotKey = "bs_catch_rot";
    public const string FallKey = "bs_catch_fall";
    public const string AtKey = "bs_catch_at";
    public static readonly int ShipHash = ShipKey.GetStableHashCode();
    public static readonly int PosHash = PosKey.GetStableHashCode();
    public static readonly int RotHash = RotKey.GetStableHashCode();
    static readonly int FallHash = FallKey.GetStableHashCode();
    static readonly int AtHash = AtKey.GetStableHashCode();

    /// <summary>
    /// Ship checks every 0.5 s, position saves at most every 1 s, and only after 0.5 m of movement.
    /// </summary>
    const float LookEvery = 0.5f;
    const float KeepEvery = 1f;
    const float Metres = 0.5f;
    const float Gravity = 9.81f;

    /// <summary>Records which ship a landed fish lies on, where, and how far it falls.</summary>
    public static void Mark(ZDO zdo, long ship, Vector3 local, Quaternion turn, float fall, long at)
    {
        zdo.Set(PosHash, local);
        zdo.Set(RotHash, turn);
        zdo.Set(FallHash, fall);
        zdo.Set(AtHash, at);
        // A ship id of 0 means not aboard; Awake removes the component when it reads 0.
        zdo.Set(ShipHash, ship);
    }

    ZNetView view;
    KwShipRiders ignored;
    Rigidbody body;
    ZSyncTransform sync;
    RigidbodyInterpolation smoothing;

    KwShipRiders ship;
    Vector3 local;
    Quaternion turn = Quaternion.identity;
    Vector3 put;
    long id;
    long at;
    float fall;

    float nextLook;
    float nextKeep;
    float missing;
    bool placed;
    bool synced;
    System.Action follow;

    void Awake()
    {
        view = GetComponent<ZNetView>();
        body = GetComponent<Rigidbody>();
        sync = GetComponent<ZSyncTransform>();
        var zdo = view != null ? view.GetZDO() : null;
        // Without a ZDO or a ship id, the fish is not carried and the component removes itself.
        id = zdo != null ? zdo.GetLong(ShipHash, 0L) : 0L;
        if (zdo == null || id == 0)
        {
            Destroy(this);
            return;
        }

        local = zdo.GetVec3(PosHash, Vector3.zero);
        turn = KwShipRiderPose.Unit(zdo.GetQuaternion(RotHash, Quaternion.identity));
        fall = zdo.GetFloat(FallHash, 0f);
        at = zdo.GetLong(AtHash, 0L);
        // The release timer starts counting from load.
        missing = Time.time;
        Hold();
    }

    // The body is made kinematic and the transform sync paused while the ship carries it.
    void Hold()
    {
        if (body != null)
        {
            // Saved so Release can restore it.
            smoothing = body.interpolation;
            body.interpolation = RigidbodyInterpolation.None;
            // Kinematic with no interpolation, so only Follow moves the fish while it is carried.
            body.isKinematic = true;
            body.detectCollisions = true;
        }
        // Records that this component paused the sync, so Release re-enables only a sync it
        // paused.
        if (sync != null && sync.enabled) { synced = true; sync.enabled = false; }
    }

    /// <summary>Moves the fish with the ship through the ship's step.</summary>
    void LateUpdate() => KwShipBody.Step("Broadside catch aboard", follow ??= Follow);

    void Follow()
    {
        if (Time.time >= nextLook) Look();
        // With no loaded ship, the fish stays where Parked or the last Follow put it.
        if (ship == null || ship.Zdo == null) return;

        var at = ship.transform;
        // Where the fish has moved relative to the ship since it was last put.
        if (placed)
        {
            // Any move the fish made since it was last put, beyond 1 mm, is folded into its place
            // on the deck so it persists.
            var moved = transform.position - put;
            if (moved.sqrMagnitude > 1e-6f)
                local += KwShipRiderPose.Inverse(KwShipRiderPose.Unit(at.rotation)) *
                         (transform.position - put);
        }

        var (position, rotation) = KwShipRiderPose.World(
            at.position, at.rotation, local + Vector3.up * Height(), turn);
        transform.SetPositionAndRotation(position, rotation);
        put = position;
        placed = true;
    }

    /// <summary>How far the fish has yet to fall, from when it was landed.</summary>
    float Height()
    {
        // Ticks are 100 ns, so dividing by 1e7 gives seconds. Without a landing time or ZNet, 99 s
        // is used, which counts as landed.
        var since = at == 0L || ZNet.instance == null
            ? 99f : (float)((ZNet.instance.GetTime().Ticks - at) / 1e7);
        // Example: a 2 m fall has 2 - 4.905 * 0.25 = 0.77 m left after 0.5 s and reaches 0 at
        // about 0.64 s.
        return Mathf.Max(0f, fall - 0.5f * Gravity * Mathf.Max(since, 0f) * Mathf.Max(since, 0f));
    }

    void Look()
    {
        nextLook = Time.time + LookEvery;
        var zdo = view != null ? view.GetZDO() : null;
        if (zdo == null) return;
        // Another client changed or cleared the ship id, so this one lets go.
        if (zdo.GetLong(ShipHash, 0L) != id) { Release(); return; }

        if (ship == null || ship.Zdo == null) ship = KwShipRiders.Find(id);
        if (ship != null) { missing = Time.time; Ignore(ship); }

        // Only the ZDO owner writes its position or releases it.
        if (zdo.IsOwner() && Time.time >= nextKeep) Keep(zdo);
    }

    /// <summary>Where the ship has got to, or the spot where it last was.</summary>
    void Keep(ZDO zdo)
    {
        nextKeep = Time.time + KeepEvery;
        if (ship == null && !Parked())
        {
            // KwShipRiderRules decides from how long the ship has been missing and whether the
            // ground here is loaded.
            if (KwShipRiderRules.Released(KwShipRiders.Gone(id), Time.time - missing, AreaReady()))
            {
                zdo.Set(ShipHash, 0L);
                Release();
            }
            return;
        }
        // Moves under 0.5 m are not written, so the ZDO is not rewritten every second.
        if ((transform.position - zdo.GetPosition()).sqrMagnitude <= Metres * Metres) return;
        zdo.SetPosition(transform.position);
        zdo.SetRotation(transform.rotation);
    }

    /// <summary>Places the fish on the ship's stored pose when the ship itself is not loaded.</summary>
    bool Parked()
    {
        // The ship's ZDO lies nearby but its object is not loaded.
        var found = KwShipRiderFind.Near(id, transform.position);
        if (found == null) return false;
        missing = Time.time;
        var (position, rotation) = KwShipRiderPose.World(found.GetPosition(), found.GetRotation(), local, turn);
        transform.SetPositionAndRotation(position, rotation);
        put = position;
        return true;
    }

    /// <summary>So the fish does not collide with the hull of the ship carrying it.</summary>
    void Ignore(KwShipRiders found)
    {
        // Collisions are ignored once per ship object.
        if (ignored == found) return;
        ignored = found;
        var mine = GetComponentsInChildren<Collider>();
        var theirs = found.GetComponentsInChildren<Collider>();
        foreach (var a in mine)
        foreach (var b in theirs)
            if (a != null && b != null && !b.isTrigger) Physics.IgnoreCollision(a, b, true);
    }

    /// <summary>True once this zone has a terrain to sit on, so a gap under it is not tested
    /// before the ground underneath exists to be seen.</summary>
    bool AreaReady() =>
        ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(transform.position);

    void Release()
    {
        if (body != null)
        {
            body.isKinematic = false;
            body.detectCollisions = true;
            body.interpolation = smoothing;
        }
        if (sync != null && synced) sync.enabled = true;
        // Removes only this component; the fish itself stays.
        Destroy(this);
    }
}
