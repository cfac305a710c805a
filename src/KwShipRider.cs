/*
 * Keeps a built piece attached to a ship by storing the ship's id and the piece's position and
 * rotation in the ship's frame in the piece's ZDO. Place writes those values and adds the
 * component; Awake reads them back, turns off the sync transform and support wear, and makes any
 * rigidbody kinematic; Start boards the ship found by id. Update runs Tick on a timer and eases
 * the piece when the ZDO revision changes. The owner writes the world pose back when it drifts,
 * and releases the piece, restoring what Awake changed, when KwShipRiderRules.Released says so.
 */
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    public sealed class KwShipRider : MonoBehaviour
    {
        /// <summary>
        /// The ship id and the pose in the ship's frame are stored under these keys in the piece's
        /// ZDO; the hashes are what is actually read and written.
        /// </summary>
        public const string ShipKey = "kw_rider";
        public const string PosKey = "kw_rider_pos";
        public const string RotKey = "kw_rider_rot";
        public static readonly int ShipHash = ShipKey.GetStableHashCode();
        public static readonly int PosHash = PosKey.GetStableHashCode();
        public static readonly int RotHash = RotKey.GetStableHashCode();

        /// <summary>
        /// Seconds between Ticks: Look while no loaded ship holds the piece, Keep once one does.
        /// </summary>
        private const float Look = 0.5f, Keep = 1.0f;
        /// <summary>
        /// The owner rewrites the ZDO world pose only past these limits, so small drift is not
        /// sent.
        /// </summary>
        private const float Metres = 1f, Degrees = 5f;
        /// <summary>
        /// Smallest change in a received local position, in metres, that counts as a move; the
        /// matching angle limit is the literal in Repose.
        /// </summary>
        private const float Hair = 0.0005f;

        /// <summary>
        /// Cached delegate to Moved, so Update does not build a new delegate on every frame the
        /// ease is due.
        /// </summary>
        private System.Action moved;
        private ZNetView view;
        private WearNTear wear;
        private ZSyncTransform sync;
        private KwShipRiders on;
        /// <summary>
        /// supportWear and synced hold the piece's own settings for Release to restore; gone marks
        /// a rider left as destroyed; dressed keeps Dress to a single call.
        /// </summary>
        private bool supportWear, synced, dressed, gone;
        /// <summary>
        /// next is the time of the next Tick; missing is when the ship was last found, the start of
        /// the grace passed to the release rule.
        /// </summary>
        private float next, missing;
        private readonly KwShipRiderMove move = new KwShipRiderMove();

        public long Ship { get; private set; }
        public Vector3 Local { get; private set; }
        public Quaternion Turn { get; private set; } = Quaternion.identity;
        public KwShipRiders On { get { return on; } }

        /// <summary>
        /// Turns the piece's world pose into the ship's frame and writes it, then adds the
        /// component; AddComponent runs Awake at once, so the values must be set first. Nothing
        /// happens without a ZDO, for a ship whose id is still 0, or if the piece already rides.
        /// </summary>
        public static void Place(GameObject piece, KwShipRiders ship)
        {
            ZDO zdo = piece.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null || ship.Id == 0 || piece.GetComponent<KwShipRider>() != null) { return; }
            Transform at = ship.transform;
            var pose = KwShipRiderPose.Local(at.position, at.rotation,
                piece.transform.position, piece.transform.rotation);
            zdo.Set(PosHash, pose.Item1);
            zdo.Set(RotHash, pose.Item2);
            zdo.Set(ShipHash, ship.Id);
            piece.AddComponent<KwShipRider>();
        }

        private void Awake()
        {
            PatchGuard.Guard.Run("Broadside ship rider", Begin);
        }

        private void Start()
        {
            // Boarding waits for Start, after Begin has read the pose.
            KwShipBody.Step("Broadside ship rider", Board);
        }

        private void Begin()
        {
            view = GetComponent<ZNetView>();
            wear = GetComponent<WearNTear>();
            sync = GetComponent<ZSyncTransform>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            // Without a ZDO or a non-zero ship id the component removes itself before changing
            // anything on the piece.
            if (zdo == null || !Read(zdo)) { Destroy(this); return; }
            // The piece is kinematic, so physics never drags it.
            if (wear != null) { supportWear = wear.m_noSupportWear; wear.m_noSupportWear = false; }
            // synced records that this component did the disabling, so Release re-enables the sync
            // transform only in that case.
            if (sync != null && sync.enabled) { synced = true; sync.enabled = false; }
            Rigidbody own;
            if (TryGetComponent(out own)) { own.isKinematic = true; }
            // The release grace is counted from arrival.
            missing = Time.time;
        }

        /// <summary>
        /// Loads the ship id and local pose; Unit turns a zero-length stored rotation into
        /// identity. Returns false when no ship is set.
        /// </summary>
        private bool Read(ZDO zdo)
        {
            Ship = zdo.GetLong(ShipHash, 0L);
            Local = zdo.GetVec3(PosHash, Vector3.zero);
            Turn = KwShipRiderPose.Unit(zdo.GetQuaternion(RotHash, Quaternion.identity));
            return Ship != 0;
        }

        private void OnDestroy()
        {
            // Removes the rider from the ship's set, so the ship holds no destroyed component.
            if (on != null) { on.Forget(this); }
        }

        /// <summary>
        /// Two paths: every frame the ZDO revision is checked so a new local pose or a running ease
        /// is handled at once; the slower Tick runs when its timer is due.
        /// </summary>
        private void Update()
        {
            if (on != null && view != null)
            {
                ZDO zdo = view.GetZDO();
                // Due stays true while an ease runs, so Moved is called each frame until it ends.
                if (zdo != null && move.Due(zdo)) { KwShipBody.Step("Broadside ship rider moved", moved ?? (moved = Moved)); }
            }
            if (Time.time < next) { return; }
            // Example: unattached at time 10, the next Tick is at 10.5; attached, at 11.
            next = Time.time + (on != null ? Keep : Look);
            KwShipBody.Step("Broadside ship rider", Tick);
        }

        private void Moved()
        {
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null || on == null) { return; }
            // A new pose is taken only when the revision changed and the ship id is the same; a
            // changed id is left to Tick, which re-reads everything. Ease runs either way to
            // finish a move in progress.
            if (move.Changed(zdo) && zdo.GetLong(ShipHash, 0L) == Ship) { Repose(zdo); }
            move.Ease(transform, Local, Turn);
        }

        private void Repose(ZDO zdo)
        {
            Vector3 at = zdo.GetVec3(PosHash, Local);
            Quaternion turn = KwShipRiderPose.Unit(zdo.GetQuaternion(RotHash, Turn));
            // Changes under 0.0005 m and 0.01 degrees are ignored, so rewriting the same pose
            // starts no ease.
            if (!KwShipRiderPose.Moved(at, turn, Local, Turn, Hair, 0.010000001f)) { return; }
            Local = at;
            Turn = turn;
            // Only non-owners ease from the current local transform toward the new pose; on the
            // owner no ease is started.
            if (!zdo.IsOwner()) { move.Begin(transform); }
        }

        private void Tick()
        {
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null) { return; }
            // A different ship id in the ZDO, or a ship whose own ZDO is gone, detaches and
            // re-reads; a zero id then releases.
            if (zdo.GetLong(ShipHash, 0L) != Ship || (on != null && on.Zdo == null)) { Changed(zdo); }
            if (Ship == 0) { return; }
            // The lookup is retried on each Tick until the ship is loaded.
            if (on == null) { Board(); }
            // Only the owner writes the world pose back or decides on release.
            if (zdo.IsOwner()) { Upkeep(zdo); }
        }

        private void Changed(ZDO zdo)
        {
            Leave(false);
            // Leave(false) keeps the piece and its settings; Release runs only when the new id is
            // 0.
            if (!Read(zdo)) { Release(); }
        }

        /// <summary>
        /// When the ship is not loaded nothing changes and Tick tries again later.
        /// </summary>
        private void Board()
        {
            KwShipRiders ship = KwShipRiders.Find(Ship);
            if (ship == null) { return; }
            on = ship;
            missing = Time.time;
            gone = false;
            ship.Take(this, Local, Turn);
            Rigidbody own = GetComponent<Rigidbody>();
            // Unity destroys components at frame end, so the body is made kinematic and stops
            // colliding before that.
            if (own != null) { Unbody(own); }
            // Dressed once, and only when KwShipBody.Drawn is set.
            if (KwShipBody.Drawn && !dressed) { Dress(); }
        }

        private static void Unbody(Rigidbody own)
        {
            own.isKinematic = true;
            own.detectCollisions = false;
            Destroy(own);
        }

        private void Dress()
        {
            dressed = true;
            KwShipMaterials.Apply(transform);
        }

        /// <summary>
        /// Detaches from the ship and restarts the missing clock. With destroyed set, the rider is
        /// marked gone for the release rule, and the owner releases at once.
        /// </summary>
        public void Leave(bool destroyed)
        {
            KwShipRiders ship = on;
            on = null;
            missing = Time.time;
            if (ship != null) { ship.Drop(this); }
            gone |= destroyed;
            if (destroyed && view != null)
            {
                ZDO zdo = view.GetZDO();
                // on is already null here, so Release does not call Leave again.
                if (zdo != null && zdo.IsOwner()) { Release(); }
            }
        }

        // Elsewhere the pose is followed back onto the ship instead.
        private void Upkeep(ZDO zdo)
        {
            (Vector3, Quaternion)? here = on != null
                ? (transform.position, transform.rotation)
                : Followed();
            // here is null only when no ship was found; the rule gets whether the rider or ship is
            // gone, the seconds since the ship was last found, and whether the area is ready.
            if (here == null)
            {
                if (KwShipRiderRules.Released(gone || KwShipRiders.Gone(Ship), Time.time - missing, AreaReady()))
                {
                    Release();
                }
                return;
            }
            // The ship was found, so the grace restarts.
            missing = Time.time;
            Vector3 at = here.Value.Item1;
            Quaternion turn = here.Value.Item2;
            // Example: a 0.8 m shift at 3 degrees writes nothing; a 1.2 m shift, or a 6 degree
            // turn, writes the pose.
            if (!KwShipRiderPose.Moved(at, turn, zdo.GetPosition(), zdo.GetRotation(), Metres, Degrees))
            {
                return;
            }
            Write(zdo, at, turn);
        }

        /// <summary>
        /// Finds the ship's ZDO in the zones around the piece, moves the piece to the ship's pose
        /// combined with the stored local pose, and returns that world pose, or null when the ship
        /// is not near.
        /// </summary>
        private (Vector3, Quaternion)? Followed()
        {
            ZDO ship = KwShipRiderFind.Near(Ship, transform.position);
            if (ship == null) { return null; }
            var at = KwShipRiderPose.World(ship.GetPosition(), ship.GetRotation(), Local, Turn);
            transform.SetPositionAndRotation(at.Item1, at.Item2);
            return at;
        }

        private static void Write(ZDO zdo, Vector3 at, Quaternion turn)
        {
            zdo.SetPosition(at);
            zdo.SetRotation(turn);
        }

        private bool AreaReady()
        {
            // False when no scene exists yet or the area around the piece has not loaded.
            return ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(transform.position);
        }

        /// <summary>
        /// Clears the ship id in the ZDO when owned, so other clients see the change on their next
        /// Tick and release as well; then restores wear and sync settings and removes only this
        /// component, leaving the piece.
        /// </summary>
        public void Release()
        {
            if (view != null)
            {
                ZDO zdo = view.GetZDO();
                if (zdo != null && zdo.IsOwner() && zdo.GetLong(ShipHash, 0L) != 0)
                {
                    zdo.Set(ShipHash, 0L);
                }
            }
            if (on != null) { Leave(false); }
            if (wear != null) { wear.m_noSupportWear = supportWear; }
            if (sync != null && synced) { sync.enabled = true; }
            Ship = 0;
            Destroy(this);
        }
    }
}
