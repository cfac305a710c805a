namespace Broadside;

using System.Collections.Generic;
using UnityEngine;

// Redraws the rig after committed changes.
public static class KwSeaRigRedraw
{
    private static readonly string Rail = "KW_gen_rail";

    public static void Redraw(KwSeaShip ship, KwSeaChanges mine)
    {
        HashSet<int> changed = mine.Indices();
        // Only sail changes can move bowsprit ties, so bowsprits are remade and retied only then.
        bool masts = mine.Any(p => p.Prefab == "KW_gen_sail");
        KwBodyMass carried = KwBodyMass.Of(ship.Rigid);
        foreach (KwSeaChange change in mine.All)
        {
            KwShipBody.Step("Broadside sea rig layers", () => KwSeaRigLayers.Remake(ship, change));
        }

        if (masts)
        {
            changed.UnionWith(KwSeaRigLayers.Bowsprits(ship, changed));
        }

        Rig(ship, changed);
        // Mass is captured before the rig is remade and put back afterwards, so the rebuild leaves
        // the body's mass unchanged.
        carried.Put(ship.Rigid);
        if (masts)
        {
            KwSeaRigRetie.Queue(ship, changed);
        }
    }

    // A rail change makes the bowsprits re-read their neighbours. Runs in the second pass,
    // after every kind has redrawn.
    public static void After(KwSeaShip ship, KwSeaChanges all)
    {
        if (!all.Any(p => p.Prefab == Rail))
        {
            return;
        }

        // Starting from an empty set makes every bowsprit be checked against the new rails.
        HashSet<int> changed = new(KwSeaRigLayers.Bowsprits(ship, new HashSet<int>()));
        if (changed.Count > 0)
        {
            Rig(ship, changed);
        }

        // A retie is queued even when no bowsprit changed.
        KwSeaRigRetie.Queue(ship, changed);
    }

    // Refits the live rig, or adds one, and dresses the remade parts.
    public static void Rig(KwSeaShip ship, ICollection<int> remade)
    {
        KwBodyMass carried = KwBodyMass.Of(ship.Rigid);
        KwRigDamage live = ship.GetComponent<KwRigDamage>();
        if (live != null)
        {
            live.Refit(ship.Blueprint, remade);
        }
        else
        {
            live = KwRigDamage.Add(ship.transform, ship.Blueprint);
        }

        carried.Put(ship.Rigid);
        // Add may return null, in which case nothing is dressed.
        if (live != null)
        {
            KwSeaRigLayers.Dress(ship, live.Parts, remade);
        }
    }
}
