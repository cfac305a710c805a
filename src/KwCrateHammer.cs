/*
 * Gives each crate prefab that has a definition its building cost, and adds every crate prefab to
 * the hammer's piece list. Add walks the crate prefabs and finds each one's definition by prefab
 * name. Cost then turns that definition's item names into requirements through the ObjectDB.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public static class KwCrateHammer
{
    // Everything the crates need goes in the one list the hammer prefab carries.
    public static void Add(ObjectDB database, List<GameObject> pieces)
    {
        foreach (GameObject prefab in KwCrates.All)
        {
            KwCrateDef def = Array.Find(KwCrates.Defs, d => d.Prefab == prefab.name);
            if (def != null)
            {
                prefab.GetComponent<Piece>().m_resources = Cost(database, def);
            }
            // The Contains check keeps a prefab from being listed twice when Add runs again on the
            // same list.
            if (!pieces.Contains(prefab))
            {
                pieces.Add(prefab);
            }
        }
    }

    private static Piece.Requirement[] Cost(ObjectDB database, KwCrateDef def)
    {
        var needed = new List<Piece.Requirement>();
        foreach ((string item, int amount) in def.Cost)
        {
            // An item the ObjectDB cannot resolve is left out, so the returned array can be
            // shorter than the definition's cost, or empty.
            ItemDrop resource = database.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            if (resource != null)
            {
                needed.Add(new Piece.Requirement { m_resItem = resource, m_amount = amount, m_recover = true });
            }
            else
            {
                Log.Warn("Broadside: " + def.Prefab + " costs " + item
                    + ", which the game does not have; left out.");
            }
        }
        return needed.ToArray();
    }
}
