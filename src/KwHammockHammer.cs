/*
 * Gives every hammock prefab a resource cost built from item names looked up in the object
 * database, then adds each to the hammer's piece list.
 */
using UnityEngine;

namespace Broadside
{

  // Puts the hammocks on the hammer's list, each with its cost.
  public static class KwHammockHammer
  {
    public static void Add(ObjectDB database, System.Collections.Generic.List<GameObject> pieces)
    {
      foreach (GameObject hammock in KwHammocks.All) {
        // The cost is rebuilt on every call, even for hammocks already listed.
        hammock.GetComponent<Piece>().m_resources = Cost(database, hammock.name);
        // The check keeps repeated calls from listing a hammock twice.
        if (!pieces.Contains(hammock)) pieces.Add(hammock);
      }
    }

    private static Piece.Requirement[] Cost(ObjectDB database, string prefab)
    {
      System.Collections.Generic.List<Piece.Requirement> list = new System.Collections.Generic.List<Piece.Requirement>();

      foreach ((string item, int amount) in KwHammocks.Cost) {
        ItemDrop dropped = database.GetItemPrefab(item)?.GetComponent<ItemDrop>();
        // An unknown item shortens the cost, possibly to nothing, instead of failing.
        if (dropped != null) list.Add(new Piece.Requirement { m_resItem = dropped, m_amount = amount, m_recover = true });
        else Log.Warn("Broadside: " + prefab + " costs " + item + ", which the game does not have; left out.");
      }

      return list.ToArray();
    }
  }
}
