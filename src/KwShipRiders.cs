using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// Keeps track of what rides a launched hull. The hull's owner stamps a unique id on its ZDO, by
/// which riders find their hull again; the hull takes riders aboard and lets them go.
public sealed class KwShipRiders : MonoBehaviour {
    /// The ZDO key holding a launched hull's unique id.
    public const string IdKey = "kw_ship_uid";

    /// The place a launched hull's unique ZDO id is kept.
    public static readonly int IdHash = IdKey.GetStableHashCode();

    /// Seconds between the hook's checks for an id.
    private const float Again = 2f;

    /// <summary>
    /// Static, so it spans every hull in the scene. An entry leaves only in OnDestroy, so a hull
    /// whose ZDO is gone may still be listed, which the null checks in Find allow for.
    /// </summary>
    private static readonly List<KwShipRiders> loaded = [];
    /// <summary>
    /// Never cleared here, so it grows by one id per destroyed hull for the session.
    /// </summary>
    private static readonly HashSet<long> gone = [];

    private readonly List<KwShipRider> riders = [];
    private ZNetView view;
    private Rigidbody body;
    /// <summary>
    /// Far in the past, so the first Update checks for an id at once.
    /// </summary>
    private float looked = -99f;

    /// Every hull this client has awake.
    public static IReadOnlyList<KwShipRiders> Loaded => loaded;

    /// Whether a hull, going by the id stamped on its ZDO, was destroyed this session.
    public static bool Gone(long id) => id != 0 && gone.Contains(id);

    /// The riders currently aboard.
    public IReadOnlyList<KwShipRider> Riders => riders;

    /// The ZDO this hull is dealing with, or null once it is gone.
    public ZDO Zdo => view != null ? view.GetZDO() : null;

    /// The unique id stamped on this hull's ZDO, 0 while it has none.
    public long Id => Zdo?.GetLong(IdHash) ?? 0L;

    /// This hull's pose, read off its rigidbody where it has one, the transform otherwise.
    public (Vector3 position, Quaternion rotation) Pose =>
        body != null ? (body.position, body.rotation) : (transform.position, transform.rotation);

    /// Carries a point and a direction written in the frame of Pose over to where the transform
    /// shows the hull.
    public (Vector3, Vector3) Shown(Vector3 at, Vector3 way) {
        (Vector3 writerAt, Quaternion writerTurn) = Pose;
        // A rigidbody's pose and its transform can differ within a frame. This rebases a point
        // from one to the other, and where they agree both come back unchanged.
        return (KwShipRiderPose.Carry(writerAt, writerTurn, transform.position, transform.rotation, at),
            KwShipRiderPose.CarryWay(writerTurn, transform.rotation, way));
    }

    private void Awake() {
        ZNetView viewed = GetComponent<ZNetView>();
        Rigidbody bodied = GetComponent<Rigidbody>();
        view = viewed;
        body = bodied;
        // A hull without a ZDO is not listed, never checks for an id and gets no wreck hook.
        if (Zdo == null) {
            enabled = false;
            return;
        }
        loaded.Add(this);
        WearNTear ship = GetComponent<WearNTear>();
        if (ship != null) ship.m_onDestroyed += () => KwShipBody.Step("Broadside ship riders wrecked", () => KwShipRiderBreak.Wreck(this));
    }

    private void OnDestroy() => loaded.Remove(this);

    private void Update() {
        // Checks for an id at most once every Again seconds.
        if (Time.time - looked < Again) return;
        looked = Time.time;
        ZDO zdo = Zdo;
        // Only the owner stamps, so clients never write different ids. The others keep checking
        // until the owner's id reaches their copy of the ZDO.
        if (zdo != null && zdo.IsOwner() && zdo.GetLong(IdHash) == 0) zdo.Set(IdHash, NewId());
        // Once the hull has its id this hook is no longer needed.
        enabled = Id == 0;
    }

    /// A random id, never 0.
    private static long NewId() {
        long id = System.BitConverter.ToInt64(System.Guid.NewGuid().ToByteArray(), 0);
        // 0 means no id everywhere else, so a draw of 0 becomes 1.
        return id != 0 ? id : 1;
    }

    /// The hull in this scene with a given unique id, or null while none is loaded.
    public static KwShipRiders Find(long id) {
        // 0 is the unstamped value and never matches a hull.
        if (id == 0) return null;
        foreach (KwShipRiders ship in loaded)
            if (ship != null && ship.Zdo != null && ship.Id == id) return ship;
        return null;
    }

    /// Takes a rider aboard: parented under this hull at a local pose, with the rigidbody's mass and
    /// inertia kept as they were.
    public void Take(KwShipRider rider, Vector3 local, Quaternion turn) {
        // Taken before reparenting, because the rider's colliders joining the hull would make
        // Unity recompute its centre of mass and inertia.
        KwBodyMass booked = KwBodyMass.Of(body);
        rider.transform.SetParent(transform, false);
        rider.transform.SetLocalPositionAndRotation(local, turn);
        KwShipRiderTriggers.Own(rider.gameObject);
        booked.Put(body);
        // A rider is listed once even if Take runs again for it.
        if (!riders.Contains(rider)) riders.Add(rider);
    }

    /// Lets a rider off this hull, unparenting it where it stands, with the rigidbody's mass and
    /// inertia kept as they were.
    public void Drop(KwShipRider rider) {
        // Removed first, so even a null rider or one under another parent leaves the list.
        riders.Remove(rider);
        // Only a rider still parented here is moved, and SetParent(null, true) keeps its world
        // pose.
        if (rider == null || rider.transform.parent != transform) return;
        KwBodyMass booked = KwBodyMass.Of(body);
        rider.transform.SetParent(null, true);
        booked.Put(body);
    }

    /// Takes a rider off this hull's list without moving it.
    public void Forget(KwShipRider rider) => riders.Remove(rider);

    /// Lets every rider leave; a destroyed hull's id is remembered as gone.
    public void LetGo(bool destroyed) {
        // An unloaded hull yields 0, so only destruction is recorded.
        long lost = destroyed ? Id : 0L;
        // Remembered before the riders leave.
        if (lost != 0) gone.Add(lost);
        // A copy is walked, so the list may change during Leave without breaking the loop.
        foreach (KwShipRider rider in riders.ToArray())
            if (rider != null) rider.Leave(destroyed);
        riders.Clear();
    }

    /// Records a hull's id as gone.
    public static void Destroyed(long id) {
        // 0 is never recorded, matching Gone, which never reports 0.
        if (id != 0) gone.Add(id);
    }
}
