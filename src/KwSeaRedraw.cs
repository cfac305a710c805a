/*
 * Applies a rebuilt blueprint to the live ship's parts outside the hull mesh. Sailing numbers and
 * health change right away, while the boarding ladder and the shadow go through the ship's later
 * queue. Stats needs both the Ship and KwShipHydro components and fits its numbers from the hydro
 * slices. Ladder and Shadow rebuild generated objects and free the ones they replace.
 */
namespace Broadside;

using System;
using UnityEngine;

public static class KwSeaRedraw
{
    // Stats now; ladder and shadow are queued for later.
    public static void Common(KwSeaShip ship, KwSeaChanges changes)
    {
        KwShipBody.Step("Broadside sea stats", () => Stats(ship));
        ship.Later(ship.LadderLater);
        ship.Later(ship.ShadowLater);
    }

    // Replaces the old shadow with a fresh one built for the current blueprint.
    public static void Shadow(KwSeaShip ship)
    {
        if (!KwShipBody.Drawn)
        {
            return;
        }

        // The old shadow is hidden and renamed before Destroy because Unity destroys at the end of
        // the frame, and until then a Find for "shadow" would still return it.
        Transform existing = ship.Visual.Find("shadow");
        if (existing != null)
        {
            existing.gameObject.SetActive(false);
            existing.name = "shadow_old";
            UnityEngine.Object.Destroy(existing.gameObject);
        }

        KwShipShadow.Add(ship.transform, ship.Blueprint);
    }

    public static void Stats(KwSeaShip ship)
    {
        Ship live = ship.GetComponent<Ship>();
        KwShipHydro livePlugin = ship.GetComponent<KwShipHydro>();
        if (live == null || livePlugin == null)
        {
            return;
        }

        KwShipStats fitted = KwShipStats.Of(ship.Blueprint, ship.Hull, KwShipWeight.Sized(livePlugin.Slices, ship.Hull));
        live.m_sailForceFactor = fitted.SailFactor;
        (live.GetComponent<KwShipWind>() ?? live.gameObject.AddComponent<KwShipWind>()).Mix = fitted.Mix;
        // Damping falls with the square of the fitted speed: a speed of 2 gives 0.001 / 4 =
        // 0.00025.
        live.m_dampingForward = 0.001f / (fitted.Speed * fitted.Speed);
        WearNTear wear = ship.GetComponent<WearNTear>();
        if (wear != null)
        {
            wear.m_health = fitted.Health;
        }

        KwShipPerks.Apply(live, wear, fitted);
    }

    public static void Ladder(KwSeaShip ship)
    {
        // The body's mass is read before the ladder is rebuilt and put back afterwards, so
        // replacing the ladder does not change the rigidbody's mass.
        KwBodyMass carried = KwBodyMass.Of(ship.Rigid);
        Transform ladderTransform = ship.transform.Find("interactive/ladder");
        Mesh oldMesh = ladderTransform?.GetComponent<MeshFilter>()?.sharedMesh;
        Mesh oldSupports = ladderTransform?.Find("supports")?.GetComponent<MeshFilter>()?.sharedMesh;
        KwShipLadder.Place(ship.transform, ship.Blueprint, ship.Hull);
        foreach (Mesh mesh in new[] { oldMesh, oldSupports })
        {
            // Only meshes with the generated names are freed, and only when the new ladder no
            // longer uses them.
            if (mesh != null && (mesh.name == "KW_gen_ladder" || mesh.name == "kw_ladder_supports") &&
                mesh != ladderTransform?.GetComponent<MeshFilter>()?.sharedMesh)
            {
                UnityEngine.Object.Destroy(mesh);
            }
        }

        carried.Put(ship.Rigid);
    }
}
