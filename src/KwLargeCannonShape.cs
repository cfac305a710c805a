/*
 * Holds the four-pounder's fixed geometry and turns it into parts of an armory definition. AddShip
 * adds the ship carriage with this gun's cheek sizes, then the metalwork at the Long stretch, then
 * the breeching. Ordnance pins a static mount to the pitch joint and builds a pitching "gun" mover
 * carrying the flametal barrel, the ember glow, the coal bore and the breech work. Every bore
 * position goes through Long.X, so the breech leg moves back 0.48 and the chase leg forward 0.34.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>The four-pounder’s spec: its breech, barrel and length, and
    /// how it is mounted on a ship.</summary>
    public static class KwLargeCannonShape
    {
        /// <summary>The breech block, in flametal.</summary>
        public static readonly KwBreech Breech = new KwBreech
        {
            Rear = -0.62f, Block = 0.155f, Thick = 0.05f, Bore = 0.105f, Charge = 0.17f,
            Metal = KwLook.Flametal, Flametal = true, Recoil = 0.2f,
            Aim = new Vector3(-0.55f, 0.08f, 0.25f),
            Midway = new Vector3(-0.23f, -0.31f, 0.09f),
            Pull = new Vector3(-0.3f, -0.4f, 0.18f),
            ReloadLean = 42f,
        };

        /// <summary>The barrel, outline in z/radius, ringed muzzle mouth.</summary>
        private static readonly Vector2[] Barrel =
        {
            new Vector2(-0.62f, 0.18f), new Vector2(-0.6f, 0.19f), new Vector2(-0.58f, 0.205f),
            new Vector2(-0.58f, 0.228f), new Vector2(-0.52f, 0.228f), new Vector2(-0.52f, 0.2f),
            new Vector2(-0.44f, 0.2f), new Vector2(-0.44f, 0.228f), new Vector2(-0.38f, 0.228f),
            new Vector2(-0.38f, 0.2f), new Vector2(-0.3f, 0.2f), new Vector2(-0.3f, 0.228f),
            new Vector2(-0.24f, 0.228f), new Vector2(-0.24f, 0.205f),
            new Vector2(0.0f, 0.196f), new Vector2(0.28f, 0.19f), new Vector2(0.28f, 0.2f),
            new Vector2(0.32f, 0.2f), new Vector2(0.32f, 0.168f),
            new Vector2(0.8f, 0.14f), new Vector2(0.84f, 0.15f), new Vector2(0.9f, 0.168f),
            new Vector2(0.94f, 0.158f),
        };

        /// <summary>The ship gun's length.</summary>
        public static readonly KwStretch Long = new KwStretch(-0.12f, 0.48f, 0.56f, 0.34f);

        /// <summary>The breech at the ship gun's length.</summary>
        public static readonly KwBreech ShipBreech = Long.Breech(Breech);

        /// <summary>The spec for the ship-railed four-pounder.</summary>
        public static void AddShip(KwArmDef arm, KwShipSpec ship)
        {
            KwShipCarriage.Add(arm, ship,
                new KwCheeks(Inner, Outer, Ahead, 0.085f, 0.018f));
            Ordnance(arm, Long);
            KwShipCarriage.Breeching(arm, ship);
        }

        /// <summary>The metalwork, at the spec's length: the trunnion mount,
        /// the barrel and its ember glow, the bore, and the breech work.</summary>
        private static void Ordnance(KwArmDef arm, KwStretch stretch)
        {
            arm.Part(KwJoint.Pitch, KwLook.Flametal, Mount);
            KwArmMover gun = arm.Mover("gun", KwJoint.Pitch, Vector3.zero, "Broadside:cannonFire")
                .Part(KwLook.Flametal, b => Gun(b, stretch))
                .Part(KwLook.Ember, b => Glow(b, stretch));
            gun.Part(KwLook.Coal, b => KwCannonParts.Bore(b, stretch.X(Face), Breech.Bore));
            // The breech is moved back by Long.Back, matching ShipBreech.
            KwCannonWork.Add(arm, gun, stretch.Breech(Breech));
        }

        private static void Mount(MeshBuilder b)
        {
            // The mount is built at the origin without stretching, so it stays on the trunnion
            // axis whatever the length.
            Solid.Log(b, new Vector3(-0.035f, 0, 0), new Vector3(0.035f, 0, 0), 0.21f, 14);
            KwCannonParts.Trunnions(b, radius: 0.065f, half: 0.342f);
        }

        private static void Gun(MeshBuilder b, KwStretch stretch)
        {
            // Stretched outline: the rear point -0.62 becomes -1.10, the muzzle 0.94 becomes 1.28,
            // and 0.0 and 0.28 lie between the seams and stay put.
            KwCannonParts.Lathe(b, Vector3.zero, stretch.Outline(Barrel), 12);
            // With Long, Core -0.41 is behind the breech seam and moves to -0.89.
            float cx = stretch.X(Core);
            for (int i = 0; i < 4; i++)
            {
                // a is 45°, 135°, 225° and 315°, so the four spokes sit between the axes.
                float a = (i + 0.5f) * Mathf.PI / 2f;
                var outward = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                // Each spoke runs from radius 0.045 at z 0.2 out to radius 0.065 at z 0.29, then
                // in to a hub on the centre line at z 0.35, where the ball is placed.
                Vector3 pivot = new Vector3(cx, 0, 0.2f) + outward * 0.045f;
                var outer = new Vector3(cx, 0, 0.29f) + outward * 0.065f;
                Solid.Log(b, pivot, outer, 0.012f, 4);
                Solid.Log(b, outer, new Vector3(cx, 0, 0.35f), 0.012f, 4);
            }
            KwCannonParts.Ball(b, new Vector3(cx, 0, 0.356f), 0.02f, 3, 6);
        }

        private static void Glow(MeshBuilder b, KwStretch stretch)
        {
            // The two ember bands fill the recessed stretches of the barrel outline, radius 0.2
            // between the 0.228 rings; 0.206 sits just proud of them.
            Solid.Log(b, stretch.At(new Vector3(-0.52f, 0, 0)),
                stretch.At(new Vector3(-0.44f, 0, 0)), 0.206f, 12);
            Solid.Log(b, stretch.At(new Vector3(-0.38f, 0, 0)),
                stretch.At(new Vector3(-0.3f, 0, 0)), 0.206f, 12);
            KwCannonParts.Ball(b, new Vector3(stretch.X(Core), 0, 0.29f), 0.05f, 5, 8);
        }

        /// <summary>The muzzle plane.</summary>
        public const float Face = 0.94f;

        public const float Ahead = 0.28f;
        private const float Inner = 0.24f;
        private const float Outer = 0.33f;
        private const float Core = -0.41f;
        /// <summary>
        /// With Long, Face 0.94 lies ahead of the chase seam, giving 0.94 + 0.34 = 1.28.
        /// </summary>
        public static float ShipFace => Long.X(Face);
    }
}
