using UnityEngine;

namespace Broadside
{
    /// A running sight on a Broadside ship: what the player's gaze goes through, in the one piece waiting at that spot.
    ///
    /// Its hull, its railings and doors, the trim on its wall, its stern rudder, and the deck and railing a rig patch of the same sail uses all count as the piece. A stone pier on the way stops it.
    ///
    /// Two scans run: a full raycast, the way a pickaxe finds a stone, to learn where the surface is, and a layered one for the thin invisible squares of a rig. A rig square always sits in front of the hull it stands away from, so the full raycast stops there and the square is counted separately, only when the sight has the ship in it at all.
    public sealed class KwSeaAim
    {
        public KwSeaShip Ship { get; private set; }

        /// Where the line of sight started, in the ship's own shape.
        public Vector3 From { get; private set; }

        /// Which way the line of sight is going, in the ship's own shape.
        public Vector3 Way { get; private set; }

        /// Whether the line of sight met anything at all, the hull or not.
        public bool Hit { get; private set; }

        /// Where the line of sight met the hull, in the ship's own shape.
        public Vector3 Point { get; private set; }

        /// The name of the thing the line of sight hit.
        public string Name { get; private set; } = "";

        /// Which way the hull is facing there, in the ship's own shape, pointing out of the wall.
        public Vector3 Normal { get; private set; }

        /// How far along the line of sight that was, in its own length.
        public float Distance { get; private set; }

        /// The collider the line of sight met, for the placement ray to start past it.
        public Collider Collider { get; private set; }

        /// The part of the ship the line of sight met, the mast and sail among it.
        public KwShipHitPart Tag { get; private set; }

        /// The rig square under the line of sight, or nothing when the line of sight is higher or lower than one.
        public KwShipHitPart Rig { get; private set; }

        /// Where the line of sight met that square, in the ship's own shape.
        public Vector3 RigPoint { get; private set; }

        /// Where the eye was.
        public Vector3 Eye { get; private set; }

        const float Reach = 50f;

        /// The line of sight from the player, or nothing when it meets nothing on a ship.
        ///
        /// The mask of what can be built on decides which ship the line of sight is looking at. The rig squares are set apart from what can be built on, because every one of them fills the air above a mast it does not stand on and would say the line of sight had met that hull instead. They are found separately, with a raycast that counts only them.
        public static KwSeaAim Of(Player player)
        {
            return Of(player, player.m_placeRayMask);
        }

        /// The same, with the mask handed in.
        public static KwSeaAim Of(Player player, int mask)
        {
            if (GameCamera.instance == null || player == null) return null;
            Transform cam = GameCamera.instance.transform;
            Ray ray = new Ray(cam.position, cam.forward);
            // Only a hit with a collider counts as the hull; a miss leaves the rig scan the whole
            // reach to search.
            bool hull = Physics.Raycast(ray, out RaycastHit hit, Reach, mask) && hit.collider != null;
            KwSeaShip viaHull = hull ? hit.collider.GetComponentInParent<KwSeaShip>() : null;
            // The rig scan is cut at the hull's distance, so a square behind the hit hull is never
            // picked up.
            var (rigPart, rigHit) = Rigged(ray, hull ? hit.distance : Reach);
            KwSeaShip viaRig = rigPart != null ? rigPart.GetComponentInParent<KwSeaShip>() : null;
            // Null when neither scan landed on a ship; callers take null as nothing to aim at.
            if (viaHull == null && viaRig == null) return null;
            // When both scans found a ship the hull's ship is kept, even if the rig square belongs
            // to another one.
            KwSeaShip ship = viaHull ?? viaRig;
            // From and Way are in the ship's own shape, so Along(d) gives a local point; Way is
            // normalized so d stays in world units.
            KwSeaAim aim = new KwSeaAim { Ship = ship, Eye = ray.origin, From = ship.Local(ray.origin), Way = ship.LocalWay(ray.direction).normalized };

            // The hull wins, because the broadside and the rails are there to be seen. The rig square is offered only when the line of sight has the ship in it at all.
            if (hull && hit.collider.GetComponentInParent<KwSeaShip>() == ship)
            {
                aim.Take(hit);
            }
            // A rig square on a different ship from the chosen one is left out.
            if (viaRig == ship)
            {
                aim.Rig = rigPart;
                aim.RigPoint = ship.Local(rigHit.point);
                // With both hits the hull's distance is kept, so Distance never runs past the
                // surface behind the square.
                aim.Distance = aim.Hit ? hit.distance : rigHit.distance;
            }
            return aim;
        }

        /// <summary>
        /// Precondition: Ship is set, since every point is turned into the ship's own shape.
        /// </summary>
        void Take(RaycastHit hit)
        {
            Point = Ship.Local(hit.point);
            Normal = Ship.LocalWay(hit.normal).normalized;
            Distance = hit.distance;
            Collider = hit.collider;
            Hit = true;
            Name = hit.collider.gameObject.name;
            // Null when the collider has no KwShipHitPart above it.
            Tag = hit.collider.GetComponentInParent<KwShipHitPart>();
        }

        /// Where the line of sight meets a rig square, scanned on the squares' own layer.
        ///
        /// A question about one layer only, which does not touch the pieces' colliders at all. The result is cut to what the hull answered, so nothing behind the ship can be picked up.
        static int rigMask = -1;

        static (KwShipHitPart part, RaycastHit hit) Rigged(Ray ray, float most)
        {
            // Looked up once; -1 marks not asked yet, and 0 means the layer is not there, so the
            // rig scan is skipped from then on.
            if (rigMask < 0) rigMask = LayerMask.GetMask("hitbox");
            // Triggers are let in because the rig squares are met through this scan too.
            if (rigMask == 0 || !Physics.Raycast(ray, out RaycastHit hit, most, rigMask, QueryTriggerInteraction.Collide) || hit.collider == null)
            {
                return (null, default);
            }
            return (hit.collider.GetComponentInParent<KwShipHitPart>(), hit);
        }

        /// A point held in the ship's own shape, in world space.
        public Vector3 World(Vector3 local) => Ship.World(local);

        /// A point held in world space, brought back into the ship's own shape.
        public Vector3 Local(Vector3 world) => Ship.Local(world);

        /// A turn held in the ship's own shape, turned out into world space.
        public Quaternion WorldTurn(Quaternion local) => Ship.transform.rotation * local;

        /// The point the line of sight is at, along its own length.
        public Vector3 Along(float distance) => From + Way * distance;

        /// Whether the point is within the distance a piece can be placed over, measured from the player's eye.
        public bool Within(Player player, Vector3 local)
        {
            // Measured in world space from the eye, not from the camera the ray started at.
            return Vector3.Distance(player.m_eye.position, World(local)) <= player.m_maxPlaceDistance;
        }
    }
}
