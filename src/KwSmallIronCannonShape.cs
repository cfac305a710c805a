using UnityEngine;

namespace Broadside
{
    /// <summary>The smaller iron ship cannon’s spec, cast in the metal of the
    /// ship it comes on.</summary>
    public static class KwSmallIronCannonShape
    {
        /// <summary>The breech block, in iron.</summary>
        public static readonly KwBreech Breech = new KwBreech
        {
            Rear = -0.46f, Block = 0.11f, Thick = 0.04f, Bore = 0.07f, Charge = 0.13f,
            Metal = KwLook.Iron, Recoil = 0.14f,
            Aim = new Vector3(-0.28f, 0.07f, 0.17f),
            Midway = new Vector3(-0.18f, -0.26f, 0.09f),
            Pull = new Vector3(-0.25f, -0.38f, 0.18f),
        };

        /// <summary>The barrel, outline in z/radius from the breech face out
        /// to the muzzle.</summary>
        private static readonly Vector2[] Barrel =
        {
            new Vector2(-0.46f, 0.13f), new Vector2(-0.44f, 0.146f), new Vector2(-0.41f, 0.152f),
            new Vector2(-0.41f, 0.165f), new Vector2(-0.36f, 0.165f), new Vector2(-0.36f, 0.15f),
            new Vector2(0f, 0.14f), new Vector2(0f, 0.128f), new Vector2(0.22f, 0.128f),
            new Vector2(0.54f, 0.104f), new Vector2(0.54f, 0.114f), new Vector2(0.57f, 0.114f),
            new Vector2(0.58f, 0.106f), new Vector2(0.62f, 0.112f),
            new Vector2(0.67f, 0.126f), new Vector2(0.69f, 0.118f),
        };

        /// <summary>The ship gun's length.</summary>
        public static readonly KwStretch Long = new KwStretch(-0.2f, 0.45f, 0.4f, 0.4f);

        /// <summary>The breech at the ship gun's length.</summary>
        public static readonly KwBreech ShipBreech = Long.Breech(Breech);

        /// <summary>The spec for the ship gun.</summary>
        public static void AddShip(KwArmDef arm, KwShipSpec ship, bool stone = false)
        {
            KwShipCarriage.Add(arm, ship,
                new KwCheeks(Inner, Outer, Ahead, 0.056f, 0.012f));
            // The breech is cast in the ship's metal, and in stone when asked, before it reaches
            // the breech work. The other guns pass it unchanged.
            Ordnance(arm, Long, ship.Metal, Long.Breech(Breech).Cast(ship.Metal, stone));
            KwShipCarriage.Breeching(arm, ship);
        }

        /// <summary>The metalwork, at the spec’s length and cast in the
        /// variant’s metal: the trunnion mount, the barrel, the bore, and the
        /// breech work. The whole part turns with the trunnions, and the bore
        /// with it.</summary>
        private static void Ordnance(KwArmDef arm, KwStretch stretch, KwLook metal, KwBreech breech)
        {
            arm.Part(KwJoint.Pitch, metal, Mount);
            KwArmMover gun = arm.Mover("gun", KwJoint.Pitch, Vector3.zero, "Broadside:cannonFire")
                .Part(metal, b => Gun(b, stretch));
            // The bore keeps coal whatever the ship's metal is. It takes its width from the iron
            // Breech, since the cast copy's bore is not changed here.
            gun.Part(KwLook.Coal, b => KwCannonParts.Bore(b, stretch.X(Face), Breech.Bore));
            KwCannonWork.Add(arm, gun, breech);
        }

        private static void Mount(MeshBuilder b)
        {
            Solid.Log(b, new Vector3(-0.03f, 0, 0), new Vector3(0.03f, 0, 0), 0.152f, 12);
            KwCannonParts.Trunnions(b, radius: 0.04f, half: 0.25f);
        }

        private static void Gun(MeshBuilder b, KwStretch stretch)
        {
            KwCannonParts.Lathe(b, Vector3.zero, stretch.Outline(Barrel), 10);
            // A small block on top of the barrel, near the breech. It sits behind the seam -0.2,
            // so it moves back with the breech: x from -0.78 to -0.75.
            Solid.Box(b, stretch.At(new Vector3(-0.33f, -0.014f, 0.142f)),
                stretch.At(new Vector3(-0.3f, 0.014f, 0.162f)));
        }

        /// <summary>The muzzle plane.</summary>
        public const float Face = 0.69f;

        public const float Ahead = 0.06f;
        private const float Inner = 0.17f;
        private const float Outer = 0.24f;
        /// <summary>
        /// The muzzle at the ship length: 0.69 + 0.4 = 1.09.
        /// </summary>
        public static float ShipFace => Long.X(Face);
    }
}
