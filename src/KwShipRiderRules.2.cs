/*
 * Decides which built pieces ride on a launched ship and keeps each hull's own list of riders,
 * found by an id stored in the hull's ZDO. KwShipRiderRules sorts pieces into riders, refused
 * pieces and pieces the rules ignore, and says when a rider whose hull has vanished counts as
 * released. KwShipRiders owns the list, parents riders under the hull while keeping its mass
 * properties, and hands them back through LetGo. The Harmony patches add a rider component to any
 * piece whose ZDO names a ship. They call LetGo when a hull's object or ZDO is destroyed or its
 * ZDO disappears on unload. A static set of destroyed hull ids outlives the hull objects, so Gone
 * can still answer after the hull is gone.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// What gets to ride on a launched ship, and when a rider counts as released.
    /// </summary>
    public static class KwShipRiderRules
    {
        /// <summary>
        /// Compared against missingFor in Released, so a hull must be missing for more than this
        /// many units (61 counts, 60 does not).
        /// </summary>
        public const float Patience = 60f;

        public const string OnlyCannons = "Only ship cannons are built on a launched ship";

        /// <summary>
        /// Is this piece the ship's to carry? A cannon that is neither a water piece, a ground piece, nor something
        /// that moves on its own.
        /// </summary>
        public static bool Rides(string prefab, bool waterPiece, bool groundPiece, bool movesItself)
        {
            // Only prefabs with the ordinal prefix "BS_cannon_" can ride, and even those are
            // excluded when flagged as water or ground pieces or when they move on their own;
            // "BS_cannon_x" placed as a ground piece does not ride.
            return prefab.StartsWith("BS_cannon_", System.StringComparison.Ordinal) && !waterPiece && !groundPiece && !movesItself;
        }

        public static bool Rides(Piece piece)
        {
            return Rides(Utils.GetPrefabName(piece.gameObject), piece.m_waterPiece, Ground(piece), Moves(piece));
        }

        /// <summary>
        /// A piece is refused only when it neither rides, nor is a ground piece, nor has a prefab
        /// starting with "KW_"; ground pieces and KW_ prefabs fall through both rules.
        /// </summary>
        public static bool Refused(string prefab, bool groundPiece, bool rides)
        {
            return !rides && !groundPiece && !prefab.StartsWith("KW_", System.StringComparison.Ordinal);
        }

        public static bool Refused(Piece piece)
        {
            return Refused(Utils.GetPrefabName(piece.gameObject), Ground(piece), Rides(piece));
        }

        /// <summary>
        /// True for any piece the launched-ship rules act on, either carried or refused; a
        /// ground-only cannon is neither, so this returns false for it.
        /// </summary>
        public static bool Aimed(Piece piece)
        {
            return Rides(piece) || Refused(piece);
        }

        /// <summary>
        /// Destruction releases at once; otherwise both conditions must hold, e.g. missingFor 61
        /// with areaReady false still returns false.
        /// </summary>
        public static bool Released(bool shipDestroyed, float missingFor, bool areaReady)
        {
            return shipDestroyed || (missingFor > Patience && areaReady);
        }

        /// <summary>
        /// Any one of the four ground flags is enough to count the piece as a ground piece.
        /// </summary>
        private static bool Ground(Piece piece)
        {
            return piece.m_groundPiece || piece.m_groundOnly || piece.m_cultivatedGroundOnly || piece.m_vegetationGroundOnly;
        }

        /// <summary>
        /// A piece carrying a Ship, Vagon or ItemDrop component counts as moving itself and so can
        /// never ride.
        /// </summary>
        private static bool Moves(Piece piece)
        {
            return piece.GetComponent<Ship>() != null || piece.GetComponent<Vagon>() != null || piece.GetComponent<ItemDrop>() != null;
        }
    }

    /// <summary>
    /// The ship's own list of who is on her, keyed by an id held in her ZDO.
    /// </summary>
    public sealed class KwShipRiders : MonoBehaviour
    {
        public const string IdKey = "kw_ship_uid";
        /// <summary>
        /// Id zero is reserved for "no id yet": Id falls back to it when there is no ZDO or no
        /// stored value, and NewId never returns it.
        /// </summary>
        private const float Again = 2f;
        public static readonly int IdHash = IdKey.GetStableHashCode();
        /// <summary>
        /// Every KwShipRiders whose Awake found a ZDO; Find and the unload patch search this list,
        /// and OnDestroy takes entries back out.
        /// </summary>
        private static readonly System.Collections.Generic.List<KwShipRiders> loaded = new System.Collections.Generic.List<KwShipRiders>();
        private readonly System.Collections.Generic.List<KwShipRider> riders = new System.Collections.Generic.List<KwShipRider>();
        private ZNetView view;
        private Rigidbody body;
        /// <summary>
        /// Starts far in the past so the first Update runs its check straight away instead of
        /// waiting two seconds.
        /// </summary>
        private float looked = -99f;

        public static System.Collections.Generic.IReadOnlyList<KwShipRiders> Loaded => loaded;

        public System.Collections.Generic.IReadOnlyList<KwShipRider> Riders => riders;

        public ZDO Zdo => view != null ? view.GetZDO() : null;

        public long Id => Zdo?.GetLong(IdHash, 0L) ?? 0L;

        /// <summary>
        /// Hull ids recorded as destroyed; static, so entries remain after the hull's component is
        /// gone and are never removed.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<long> gone = new System.Collections.Generic.HashSet<long>();

        public static bool Gone(long id)
        {
            return id != 0 && gone.Contains(id);
        }

        /// <summary>
        /// Where the hull is: the body's pose when there is one, the transform's otherwise.
        /// </summary>
        public (Vector3 position, Quaternion rotation) Pose
        {
            get
            {
                return body != null ? (body.position, body.rotation) : (transform.position, transform.rotation);
            }
        }

        /// <summary>
        /// Hands both the body pose and the transform pose to KwShipRiderPose along with the point
        /// and direction; without a rigidbody the two poses are identical.
        /// </summary>
        public (Vector3 at, Vector3 way) Shown(Vector3 at, Vector3 way)
        {
            var (position, rotation) = Pose;
            return (KwShipRiderPose.Carry(position, rotation, transform.position, transform.rotation, at),
                KwShipRiderPose.CarryWay(rotation, transform.rotation, way));
        }

        private void Awake()
        {
            var z = GetComponent<ZNetView>();
            var b = GetComponent<Rigidbody>();
            view = z;
            body = b;
            // Without a ZDO the hull is never registered in loaded, so Find and the scene patches
            // cannot reach it, and its Update is stopped.
            if (Zdo == null)
            {
                enabled = false;
                return;
            }

            loaded.Add(this);
            var wear = GetComponent<WearNTear>();
            if (wear != null)
            {
                // Wrecking the riders is routed through KwShipBody.Step under its own label rather
                // than run directly inside the destroyed callback.
                wear.m_onDestroyed += () => KwShipBody.Step("Broadside ship riders wrecked", () => KwShipRiderBreak.Wreck(this));
            }
        }

        private void OnDestroy()
        {
            loaded.Remove(this);
        }

        private void Update()
        {
            // Checks at most every two seconds rather than every frame.
            if (Time.time - looked < 2f)
            {
                return;
            }

            looked = Time.time;
            var zdo = Zdo;
            // Only the ZDO's owner mints an id, and only while none is stored, so one hull never
            // gets two ids.
            if (zdo != null && zdo.IsOwner() && zdo.GetLong(IdHash, 0L) == 0L)
            {
                zdo.Set(IdHash, NewId());
            }

            // Once an id exists, the component disables itself and Update stops; without one it
            // keeps checking every two seconds.
            enabled = Id == 0L;
        }

        private static long NewId()
        {
            var id = System.BitConverter.ToInt64(System.Guid.NewGuid().ToByteArray(), 0);
            // A random id of zero would read as "no id", so it is mapped to 1.
            return id == 0 ? 1 : id;
        }

        public static KwShipRiders Find(long id)
        {
            // Zero never matches a hull, because it means the hull has no id yet.
            if (id == 0)
            {
                return null;
            }

            foreach (var ship in loaded)
            {
                if (ship != null && ship.Zdo != null && ship.Id == id)
                {
                    return ship;
                }
            }

            return null;
        }

        /// <summary>
        /// Put the rider under the hull, keeping the hull's mass and inertia as they were (<see cref="KwBodyMass"/>).
        /// </summary>
        public void Take(KwShipRider rider, Vector3 local, Quaternion turn)
        {
            // The mass, centre of mass and inertia are read before reparenting and written back
            // after it, so anything Unity recalculates when the rider's colliders join the body is
            // overwritten.
            var mass = KwBodyMass.Of(body);
            rider.transform.SetParent(transform, false);
            rider.transform.SetLocalPositionAndRotation(local, turn);
            mass.Put(body);
            // Taking a rider that is already listed re-poses it without adding a duplicate entry.
            if (!riders.Contains(rider))
            {
                riders.Add(rider);
            }
        }

        public void Drop(KwShipRider rider)
        {
            // The rider leaves the list even when it is null or no longer a child of this hull;
            // only a rider still parented here is unparented.
            riders.Remove(rider);
            if (rider == null || rider.transform.parent != transform)
            {
                return;
            }

            var mass = KwBodyMass.Of(body);
            // The world pose is kept, so the rider stays where it is on screen; the mass snapshot
            // is restored afterwards, as in Take.
            rider.transform.SetParent(null, true);
            mass.Put(body);
        }

        /// <summary>
        /// Drops the list entry only, leaving the transform's parent as it is.
        /// </summary>
        public void Forget(KwShipRider rider)
        {
            riders.Remove(rider);
        }

        public void LetGo(bool destroyed)
        {
            // Only a destroyed hull with an id is recorded in gone, and that happens before any
            // rider is told to leave.
            var hull = destroyed ? Id : 0L;
            if (hull != 0)
            {
                gone.Add(hull);
            }

            // Loops over a copy, so changes to riders made during Leave cannot break the loop.
            foreach (var rider in riders.ToArray())
            {
                if (rider != null)
                {
                    rider.Leave(destroyed);
                }
            }

            riders.Clear();
        }

        public static void Destroyed(long id)
        {
            if (id != 0)
            {
                gone.Add(id);
            }
        }
    }

    /// <summary>
    /// A rigidbody's mass, centre of mass and inertia, read and written back.
    /// </summary>
    public readonly struct KwBodyMass
    {
        private readonly bool known;
        private readonly float mass;
        private readonly Vector3 centre;
        private readonly Vector3 tensor;
        private readonly Quaternion tensorTurn;

        private KwBodyMass(Rigidbody body)
        {
            (known, mass, centre, tensor, tensorTurn) = (true, body.mass, body.centerOfMass, body.inertiaTensor, body.inertiaTensorRotation);
        }

        public static KwBodyMass Of(Rigidbody body)
        {
            return body != null ? new KwBodyMass(body) : default;
        }

        public void Put(Rigidbody body)
        {
            if (!known || body == null)
            {
                return;
            }

            (body.mass, body.centerOfMass, body.inertiaTensor, body.inertiaTensorRotation) = (mass, centre, tensor, tensorTurn);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Piece), "Awake")]
    public static class KwShipRiderWake
    {
        /// <summary>
        /// A piece whose ZDO names a ship gets a rider component; any other piece gets nothing.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(Piece __instance)
        {
            var z = __instance.m_nview;
            var zdo = z != null ? z.GetZDO() : null;
            // Pieces without a ship id in their ZDO, and pieces that already have a rider, are
            // skipped, so Piece.Awake running again adds no second component.
            if (zdo == null || zdo.GetLong(KwShipRider.ShipHash, 0L) == 0 || __instance.GetComponent<KwShipRider>() != null)
            {
                return;
            }

            try
            {
                __instance.gameObject.AddComponent<KwShipRider>();
            }
            catch (System.Exception e)
            {
                PatchGuard.Guard.Report(e, "Broadside ship rider");
            }
        }
    }

    /// <summary>
    /// Lets the riders of a hull go when the hull is destroyed, its ZDO is destroyed, or it is unloaded.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    public static class KwShipRiderScene
    {
        /// <summary>
        /// Hash of the hull prefab name, compared with ZDO.GetPrefab so that only hull ZDOs are
        /// handled.
        /// </summary>
        private static readonly int ShipPrefab = "KW_ship".GetStableHashCode();

        [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "Destroy", typeof(GameObject))]
        [HarmonyLib.HarmonyPrefix]
        private static void Destroying(GameObject go)
        {
            // Returns at once while no hull is loaded, before the component lookup.
            if (go == null || KwShipRiders.Loaded.Count == 0 || !go.TryGetComponent(out KwShipRiders ship))
            {
                return;
            }

            var zdo = ship.Zdo;
            // Counts as destroyed only when this client owns the hull's ZDO; otherwise riders are
            // let go as if unloaded.
            Run(ship, zdo != null && zdo.IsOwner());
        }

        [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
        [HarmonyLib.HarmonyPrefix]
        private static void Gone(ZNetScene __instance, ZDO zdo)
        {
            if (zdo == null || zdo.GetPrefab() != ShipPrefab)
            {
                return;
            }

            // The id goes into gone even when no hull object is loaded here, so Gone reports it
            // afterwards.
            KwShipRiders.Destroyed(zdo.GetLong(KwShipRiders.IdHash, 0L));
            if (__instance.m_instances.TryGetValue(zdo, out var view) && view != null && view.TryGetComponent(out KwShipRiders ship))
            {
                Run(ship, true);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
        [HarmonyLib.HarmonyPostfix]
        private static void Unloaded()
        {
            var loaded = KwShipRiders.Loaded;
            // Indexed loop over the live list; LetGo as shown does not change loaded.
            for (var i = 0; i < loaded.Count; i++)
            {
                var ship = loaded[i];
                // After objects are removed, a hull with riders but no ZDO is treated as unloaded,
                // not destroyed.
                if (ship != null && ship.Riders.Count > 0 && ship.Zdo == null)
                {
                    Run(ship, false);
                }
            }
        }

        private static void Run(KwShipRiders ship, bool destroyed)
        {
            // One failing hull is reported without throwing out of the ZNetScene call being
            // patched.
            try
            {
                ship.LetGo(destroyed);
            }
            catch (System.Exception e)
            {
                PatchGuard.Guard.Report(e, "Broadside ship riders let go");
            }
        }
    }
}
