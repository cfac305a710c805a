/*
 * Gives each built ammunition pile the build cost from its definition, looked up in the game's
 * item database, and adds it to the hammer's piece list.
 */
using System.Collections.Generic;
using System.Linq;
using BundlePrefabs;
using UnityEngine;

namespace Broadside;

// The ammunition piles for the hammer: each given its cost from the game's items and
// added to the pieces once.
public static class KwPileHammer
{
    public static void Add(ObjectDB database, List<GameObject> pieces)
    {
        foreach (var prefab in KwPiles.All)
        {
            // Matched by prefab name; a pile with no definition keeps its existing resources but
            // is still added.
            var def = System.Array.Find(KwPiles.Defs, d => d.Prefab == prefab.name);
            if (def != null) prefab.GetComponent<Piece>().m_resources = Cost(database, def);
            // The Contains check keeps repeated calls from listing a pile twice.
            if (!pieces.Contains(prefab)) pieces.Add(prefab);
        }
    }

    private static Piece.Requirement[] Cost(ObjectDB database, KwPileDef def)
    {
        var made = new List<Piece.Requirement>();
        foreach (var (item, amount) in def.Cost)
        {
            var data = database.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            if (data != null)
                made.Add(new Piece.Requirement { m_resItem = data, m_amount = amount, m_recover = true });
            else
                Log.Warn("Broadside: " + def.Prefab + " costs " + item + ", which the game does not have; left out.");
        }
        return made.ToArray();
    }
}
