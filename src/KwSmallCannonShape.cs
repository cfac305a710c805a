using UnityEngine;

namespace Broadside
{
    /// <summary>The Twenty’s spec: its breech, barrel and length, and how it
    /// is mounted on a ship.</summary>
    public static class KwSmallCannonShape
    {
        /// <summary>The breech block, in black metal.</summary>
        public static readonly KwBreech Breech = new KwBreech
        {
            Rear = -0.5f, Block = 0.105f, Thick = 0.04f, Bore = 0.07f, Charge = 0.13f,
            Metal = KwLook.BlackMetal, Recoil = 0.15f,
            Aim = new Vector3(-0.32f, 0.07f, 0.155f),
            Midway = new Vector3(-0.18f, -0.26f, 0.09f),
            Pull = new Vector3(-0.25f, -0.38f, 0.18f),
        };

        /// <summary>The barrel, outline in z/radius from the breech face out
        /// to the muzzle.</summary>
        private static readonly Vector2[] Barrel =
        {
            new Vector2(-0.5f, 0.12f), new Vector2(-0.49f, 0.135f), new Vector2(-0.45f, 0.142f),
            new Vector2(-0.45f, 0.158f), new Vector2(-0.4f, 0.158f), new Vector2(-0.4f, 0.14f),
            new Vector2(0.30f, 0.12f), new Vector2(0.30f, 0.132f), new Vector2(0.34f, 0.132f),
            new Vector2(0.34f, 0.116f), new Vector2(0.62f, 0.104f), new Vector2(0.62f, 0.118f),
            new Vector2(0.66f, 0.118f), new Vector2(0.66f, 0.103f), new Vector2(0.76f, 0.1f),
            new Vector2(0.82f, 0.118f), new Vector2(0.85f, 0.132f), new Vector2(0.86f, 0.124f),
        };

        /// <summary>The ship gun's length.</summary>
        public static readonly KwStretch Long = new KwStretch(-0.2f, 0.41f, 0.48f, 0.3f);

        /// <summary>The breech at the ship gun's length.</summary>
        public static readonly KwBreech ShipBreech = Long.Breech(Breech);

        /// <summary>The spec for the ship-railed Twenty.</summary>
        public static void AddShip(KwArmDef arm, KwShipSpec ship)
        {
            // Carriage, then gun, then breeching, all at the long ship length; the cheeks are
            // thinner than the four-pounder's.
            KwShipCarriage.Add(arm, ship,
                new KwCheeks(Inner, Outer, Ahead, 0.058f, 0.012f));
            Ordnance(arm, Long);
            KwShipCarriage.Breeching(arm, ship);
        }

        /// <summary>The metalwork, at the spec’s length: the trunnion mount,
        /// the black barrel, the bore, and the breech work. The whole part
        /// turns with the trunnions, and the bore with it.</summary>
        private static void Ordnance(KwArmDef arm, KwStretch stretch)
        {
            arm.Part(KwJoint.Pitch, KwLook.BlackMetal, Mount);
            // A single black metal lathe part with no glow; at 10 sides it is coarser than the
            // four-pounder's 12.
            KwArmMover gun = arm.Mover("gun", KwJoint.Pitch, Vector3.zero, "Broadside:cannonFire")
                .Part(KwLook.BlackMetal, b =>
                    KwCannonParts.Lathe(b, Vector3.zero, stretch.Outline(Barrel), 10));
            // Face 0.86 is past the chase seam 0.48, so the bore runs out to 0.86 + 0.3 = 1.16.
            gun.Part(KwLook.Coal, b => KwCannonParts.Bore(b, stretch.X(Face), Breech.Bore));
            KwCannonWork.Add(arm, gun, stretch.Breech(Breech));
        }

        private static void Mount(MeshBuilder b)
        {
            Solid.Log(b, new Vector3(-0.04f, 0, 0), new Vector3(0.04f, 0, 0), 0.148f, 12);
            KwCannonParts.Trunnions(b, radius: 0.042f, half: 0.252f);
        }

        /// <summary>The muzzle plane.</summary>
        public const float Face = 0.86f;

        public const float Ahead = 0.1f;
        private const float Inner = 0.17f;
        private const float Outer = 0.24f;
        /// <summary>
        /// The muzzle at the ship length: 1.16.
        /// </summary>
        public static float ShipFace => Long.X(Face);
    }
}
