/*
 * Defines the three cannonball items and their models. Each item starts from Ball, which bases it
 * on the game's Catapult_ammo prefab as stackable, non-equipable ammo of one shared ammo type, and
 * then gets its own cost and a sphere part. The flametal ball adds a seam ring in the ember look,
 * and the stone ball adds a finishing step. The radius constants are also read by the breech to
 * place a loaded ball.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public sealed class KwCannonballs : IKwItemSet
{
    public const string Stone = "BS_CannonballStone";
    public const string Iron = "BS_CannonballIron";
    public const string Flametal = "BS_CannonballFlametal";

    /// <summary>
    /// All three balls carry this same ammo type.
    /// </summary>
    public const string AmmoType = "$bs_ammo_cannonball";

    public const float StoneRadius = 0.065f;
    public const float IronRadius = 0.065f;
    public const float FlametalRadius = 0.095f;

    public IEnumerable<KwItemDef> Items()
    {
        yield return StoneShot();
        KwItemDef iron = Ball(
            Iron,
            "Iron cannonball",
            KwTiers.Swamp,
            1.2f,
            "A ball of cast iron for the small cannons. Each shot takes one ball and black powder.");
        iron.Cost.Add(("Iron", 1));
        yield return iron
            .Part(KwLook.Iron, b => IronBall(b, new Vector3(0f, 0f, IronRadius)));
        KwItemDef flametal = Ball(
            Flametal,
            "Flametal cannonball",
            KwTiers.Ashlands,
            2f,
            "A heavy ball of flametal cast round a grausten core, for the large cannon. Each shot takes one ball and black powder.");
        flametal.Cost.AddRange(new[] { ("FlametalNew", 1), ("Grausten", 2) });
        Vector3 middle = new(0f, 0f, FlametalRadius);
        yield return flametal
            .Part(KwLook.Flametal, b => FlametalBall(b, middle))
            .Part(KwLook.Ember, b => Seam(b, middle));
    }

    private static KwItemDef StoneShot()
    {
        KwItemDef definition = Ball(
            Stone,
            "Stone cannonball",
            KwTiers.Meadows,
            1f,
            "A ball of hewn stone for the bronze cannon. Each shot takes one ball and black powder.");
        definition.Cost.Add(("Stone", 2));
        // Only the stone ball has a finishing step, which hands the spawned item's transform to
        // KwStone.Wear.
        definition.Finish = item => { KwStone.Wear(item.transform, "part"); };
        return definition.Part(KwLook.Iron, b => StoneBall(b, new Vector3(0f, 0f, StoneRadius)));
    }

    private static KwItemDef Ball(string name, string label, int tier, float weight, string description)
    {
        return new KwItemDef(name, label, tier)
        {
            Description = description,
            Base = "Catapult_ammo",
            Type = ItemDrop.ItemData.ItemType.AmmoNonEquipable,
            AmmoType = AmmoType,
            Stack = 50,
            Weight = weight,
            Amount = 4,
        };
    }

    public static void StoneBall(MeshBuilder b, Vector3 centre)
    {
        // Larger balls pass larger last two counts to KwCannonParts.Ball: 5 and 8 here, 6 and 10
        // for iron, 7 and 12 for flametal.
        KwCannonParts.Ball(b, centre, StoneRadius, 5, 8);
    }

    public static void IronBall(MeshBuilder b, Vector3 centre)
    {
        KwCannonParts.Ball(b, centre, IronRadius, 6, 10);
    }

    public static void FlametalBall(MeshBuilder b, Vector3 centre)
    {
        KwCannonParts.Ball(b, centre, FlametalRadius, 7, 12);
    }

    public static void Seam(MeshBuilder b, Vector3 centre)
    {
        // The seam circles the ball round the x axis, 0.002 inside its surface so the ring's
        // thickness shows through.
        KwRound.Ring(b, centre, new Vector3(1f, 0f, 0f), FlametalRadius - 0.002f, 0.007f, 16, 3);
    }
}
