using UnityEngine;

namespace Broadside
{
    /// <summary>Everything a cannon prefab is fitted with besides its mesh: the rig,
    /// wheel contacts, carriage boxes, the tow point at the rear with its grips, and
    /// the piece flags.</summary>
    public static class KwCannonBody
    {
        /// <summary>The tow node at the rear.</summary>
        public const string RearName = "haul";

        /// <summary>The two grips at the pole's ends.</summary>
        public const string GripLeft = "tow_l";
        public const string GripRight = "tow_r";

        /// <summary>Makes a cannon out of a prefab already built from its armory spec.</summary>
        public static void Fit(GameObject prefab, KwArmDef arm, KwShipSpec ship)
        {
            Transform root = prefab.transform;

            // The rig goes first, since the rear, the boxes and the wheels are placed on the nodes
            // it makes.
            KwShipRig.Fit(root, ship);

            Contacts(root, ship);
            Boxes(root, arm, ship);
            Rear(root, ship);

            // Not held up by structural support and not fixed in place.
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // Pieces with no support of their own and not fixed in place, so they can be moved
                // on deck without falling apart.
                wear.m_supports = false;
                wear.m_staticPosition = false;
            }

            prefab.GetComponent<Piece>().m_noClipping = false;

            prefab.AddComponent<KwWheels>();
        }

        /// <summary>Adds a box collider to the root, given in the mesh's own space.</summary>
        public static BoxCollider Box(Transform root, Vector3 centre, Vector3 size)
        {
            BoxCollider box = root.gameObject.AddComponent<BoxCollider>();
            box.center = KwMesh.ToUnity(centre);
            Vector3 unitySize = KwMesh.ToUnity(size);
            // The axis swap in ToUnity can flip signs, and a box collider needs a positive size.
            box.size = new Vector3(Mathf.Abs(unitySize.x), Mathf.Abs(unitySize.y), Mathf.Abs(unitySize.z));
            return box;
        }

        /// <summary>An empty named child on the parent's layer, placed in the mesh's
        /// own space.</summary>
        public static Transform Node(Transform parent, string name, Vector3 kit)
        {
            Transform node = new GameObject(name) { layer = parent.gameObject.layer }.transform;
            node.SetParent(parent, false);
            node.localPosition = KwMesh.ToUnity(kit);
            return node;
        }

        /// <summary>A sphere over each wheel, its radius three quarters of the wheel's.</summary>
        private static void Contacts(Transform root, KwShipSpec ship)
        {
            foreach ((string name, Vector3 at, float wheelRadius) in ship.Trucks())
            {
                SphereCollider wheel = root.gameObject.AddComponent<SphereCollider>();
                float radius = wheelRadius * 0.75f;
                // The centre is raised by the same amount as the radius, so the sphere rests on
                // the floor beneath the wheel.
                wheel.center = KwMesh.ToUnity(new Vector3(at.x, at.y, radius));
                wheel.radius = radius;
            }
        }

        /// <summary>One box over the carriage between its brackets, and one along the
        /// barrel from the front bracket to the muzzle.</summary>
        private static void Boxes(Transform root, KwArmDef arm, KwShipSpec ship)
        {
            // A small gap at the stern and above the carriage top keeps the box off the deck and
            // clear of the mesh.
            float stern = ship.Rear + ship.TreeTop - 0.02f;
            float clear = ship.Height + 0.05f;
            float ahead = ship.BracketFront;
            float astern = ship.BracketRear;

            Box(root, new Vector3((ahead + astern) / 2f, 0f, (stern + clear) / 2f),
                new Vector3(ahead - astern, 2f * (ship.Outer + 0.01f), clear - stern));

            float muzzle = ship.TrunnionX + arm.Muzzle.x;
            // Gives the barrel box a half-width of 85% of ship.Under.y, a little inside the barrel
            // itself.
            float half = ship.Under.y * 0.85f;
            Box(root, new Vector3((ahead + muzzle) / 2f, 0f, ship.Height),
                new Vector3(muzzle - ahead, 2f * half, 2f * half));
        }

        /// <summary>The tow node at the trail, with its box and tow point, and the
        /// grips at either end of the pole.</summary>
        private static void Rear(Transform root, KwShipSpec ship)
        {
            float trail = ship.BracketRear - 0.02f;
            float axle = ship.RearAxle;
            float top = ship.RearTop - 0.06f;
            float reach = ship.TruckOut + 0.02f;
            Transform rear = Node(root, RearName, new Vector3((trail + axle) / 2f, 0f, (0.03f + top) / 2f));
            // The size is given straight in Unity axes, while the position goes through ToUnity: x
            // is the track width, z is the run from trail to axle.
            rear.gameObject.AddComponent<BoxCollider>().size = new Vector3(2f * reach, top - 0.03f, axle - trail);
            rear.gameObject.AddComponent<KwArmTow>();

            Node(root, GripLeft, ship.Grip(1f));
            Node(root, GripRight, ship.Grip(-1f));
        }
    }
}
