/*
 * Defines the black powder item and its keg model. Items yields one forge recipe whose model has
 * three parts, the keg, its hoops and a coal heap, each drawn into a MeshBuilder by its own
 * callback under its own look. Cartridge and Tie are public helpers that shape a powder bag along
 * a profile and put a tie ring round it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public sealed class KwBlackPowder : IKwItemSet
{
    /// <summary>
    /// The keg is 0.22 tall, with radius 0.10 at both ends and 0.12 at its widest, reached at
    /// height 0.11.
    /// </summary>
    private const float Bottom = 0.10f, Belly = 0.12f, Height = 0.22f;

    public const string Name = "BS_BlackPowder";

    public IEnumerable<KwItemDef> Items()
    {
        yield return new KwItemDef(Name, "Black powder", KwTiers.BlackForest)
        {
            Description = "Coal and resin ground fine and kept dry in a little keg. Ship's cannons fire with it.",
            Cost = { ("Coal", 2), ("Resin", 1) },
            Station = "forge", StationLevel = 1,
            Stack = 50, Weight = 0.5f, Amount = 4,
        }
            .Part(KwLook.Planks, Keg)
            .Part(KwLook.Iron, Hoops)
            .Part(KwLook.Coal, Heap);
    }

    private static void Keg(MeshBuilder b)
    {
        // Swollen through the middle, flat circles at the top and bottom.
        KwRound.Taper(b, Vector3.zero, new Vector3(0f, 0f, 0.11f), Bottom, Belly, 12);
        // The upper taper mirrors the lower one, so the belly sits exactly halfway up.
        KwRound.Taper(b, new Vector3(0f, 0f, 0.11f), new Vector3(0f, 0f, Height), Belly, Bottom, 12);
        // The rim ring sits just under the top, slightly inside the 0.10 end radius.
        KwRound.Ring(b, new Vector3(0f, 0f, 0.215f), Vector3.forward, 0.092f, 0.008f, 12, 4);
    }

    private static void Hoops(MeshBuilder b)
    {
        foreach (float z in new[] { 0.035f, 0.185f })
        {
            Vector3 centre = new(0f, 0f, z);
            // Each hoop sits 0.004 outside the keg surface at its height so it shows above the
            // staves.
            KwRound.Ring(b, centre, Vector3.forward, Radius(z) + 0.004f, 0.007f, 14, 4);
        }
    }

    private static void Heap(MeshBuilder b)
    {
        // The heap starts inside the keg below its top at 0.22 and rises to 0.255, narrowing from
        // 0.088 to 0.012 into a cone.
        KwRound.Taper(b, new Vector3(0f, 0f, 0.20f), new Vector3(0f, 0f, 0.255f), 0.088f, 0.012f, 10);
    }

    public static void Cartridge(MeshBuilder b, Vector3 from, float length, float radius)
    {
        // The profile narrows to 55% of the radius at both ends over 0.020-long shoulders.
        KwCannonParts.Lathe(b, from, new[]
        {
            new Vector2(0f, radius * 0.55f),
            new Vector2(0.020f, radius),
            new Vector2(length - 0.020f, radius),
            new Vector2(length, radius * 0.55f), // the tail
        }, 10);
    }

    public static void Tie(MeshBuilder b, Vector3 from, float radius)
    {
        // The tie sits 0.035 along the x axis from the bag's start, 0.002 wider than the bag.
        KwRound.Ring(b, from + new Vector3(0.035f, 0f, 0f), new Vector3(1f, 0f, 0f),
            radius + 0.002f, 0.005f, 10, 3);
    }

    /// <summary>
    /// The keg radius at height z, peaking at z = 0.11. For z = 0.035: 0.035 / 0.11 - 1 = -0.682,
    /// so the blend is 0.318 and the radius is 0.1064; z = 0.185 gives the same, so both hoops get
    /// one size.
    /// </summary>
    private static float Radius(float z) => Mathf.Lerp(Bottom, Belly, 1f - Mathf.Abs(z / 0.11f - 1f));
}
