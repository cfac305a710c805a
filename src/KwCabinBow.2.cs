using System.Collections.Generic;
using UnityEngine;

#nullable disable
namespace Broadside;

// Which way the cabin's end meets its hull: read off the pieces built close beside the line
// through the end's middle.
public static class KwCabinBow {
  private const float Aside = 1.5f;  // how far off the line a piece still counts

  // A rudder near the line settles it by which side of the middle it stands; otherwise the
  // sails near the line vote by their facing. 0 where nothing tells.
  public static float Way(List<Piece> near, Vector3 origin, Vector3 forward, float middle) {
    var votes = 0f;
    foreach (var piece in near) {
      // A null piece gets an empty name and is skipped.
      var prefab = piece != null ? Utils.GetPrefabName(piece.gameObject) : "";
      if (prefab.Length == 0 || !Near(origin, forward, piece.transform.position)) continue;
      var along = Vector3.Dot(piece.transform.position - origin, forward);
      // A rudder ends the vote at once, whatever sails were counted before it.
      if (KwRudder.Is(prefab)) return along > middle ? -1 : 1;
      var facing = Vector3.Dot(piece.transform.forward, forward);
      // Sails almost side-on to the line, facing under .1, do not vote.
      if (prefab == "KW_gen_sail" && Mathf.Abs(facing) > .1f) votes += Mathf.Sign(facing);
    }
    // Votes are whole numbers, so this is 0 on a tie and the sign otherwise.
    return Mathf.Abs(votes) > .5f ? Mathf.Sign(votes) : 0;
  }

  // Whether a point lies within Aside of the line, measured flat.
  private static bool Near(Vector3 origin, Vector3 forward, Vector3 at) {
    var rel = at - origin;
    var aside = rel - forward * Vector3.Dot(rel, forward);
    // Height is dropped, so pieces stacked above or below the line still count.
    return new Vector2(aside.x, aside.z).magnitude < Aside;
  }
}
