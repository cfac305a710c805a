using UnityEngine;

namespace Broadside;

/// What the foot of a ladder finds under the point its top is on.
public readonly struct KwSeaLadderFoot(float y, bool stands, KwAnchorSolid what)
{
  /// <summary>
  /// The height the foot reaches; when nothing stands there it is six below the probe start.
  /// </summary>
  public float Y { get; } = y;

  /// Whether the foot has something to stand on.
  public bool Stands { get; } = stands;
  public KwAnchorSolid What { get; } = what;
}

/// Finds the deck under a ladder going down over it.
public static class KwSeaLadderDrop
{
  /// How often the way down is asked, and how much room a place needs.
  const float Step = 0.1f, Room = 0.04f;

  /// <summary>
  /// Carry, Stands, Beyond, Over and Above are distances off the top in world units, used by Clear.
  /// </summary>
  const float Carry = 0.35f;

  const float Stands = 0.25f;

  const float Beyond = 0.25f, Over = 0.5f, Above = 1.5f;

  /// Where the foot of a ladder from <paramref name="top"/> lands, and on what.
  /// <param name="leave">
  /// The part index the ship leaves out of its checks.
  /// </param>
  /// <param name="onFloor">
  /// Whether the ladder is going onto the hull itself.
  /// </param>
  public static KwSeaLadderFoot Under(KwSeaLadderShip ship, Vector3 top, Vector3 facing, int leave, bool onFloor)
  {
    // Probe starts a little outward of the top and 0.3 below it, so the edge's own deck is not
    // found.
    var p = top + facing * 0.065f + Vector3.down * 0.3f;
    var low = p.y - 6f;
    var floor = ship.Floor(p, p.y + 0.001f);
    // A floor further than six below counts as nothing to stand on.
    var stands = floor.HasValue && floor.Value >= low;

    // Steps down by 0.1 until within Room of the floor, or of the lowest point when no floor
    // stands.
    for (var y = p.y; y > (stands ? floor.Value : low) + Room; y -= Step)
    {
      var column = new Vector3(p.x, y, p.z);
      var what = ship.Blocked(column, Room, leave);
      if (what != null)
      {
        // Where exactly it is hit, clear of it.
        var end = Meet(ship, p, Mathf.Min(p.y, y + Step), y, leave);
        // Onto the hull the foot only stands if it hit a coaming; elsewhere any hit counts as
        // standing.
        return new(end, !onFloor || KwSeaLadderSolids.Coaming(what), what);
      }
    }

    // Nothing in the way: the floor, when there is one, or nothing to stand on.
    return new(stands ? floor.Value : low, stands, null);
  }

  /// <summary>
  /// Ladder length for this top, or zero when the foot has nothing to stand on.
  /// </summary>
  public static float Drop(KwSeaLadderShip ship, Vector3 top, Vector3 facing, int leave, bool onFloor) => Under(ship, top, facing, leave, onFloor) is { Stands: true } f ? top.y - f.Y : 0f;

  public static string Clear(KwSeaLadderShip ship, Vector3 top, Vector3 outward, int leave)
  {
    var edge = top + outward * Stands;
    var below = top - outward * Stands;
    // Edge is closed if a floor past it lies above 0.35 below the top, or something fills that
    // column.
    if (ship.Floor(edge, top.y + Over) is float floor && floor > top.y - Carry
      || Column(ship, edge, top.y + Over, top.y - Carry, leave))
      return "That edge is not open there: something carries on from it";

    // Inward of the edge, anything from 0.25 up to 1.5 above the top blocks it.
    return Column(ship, below, top.y + Above, top.y + Stands, leave)
      ? "Something stands on the edge there"
      : null;
  }

  /// Something standing in this column, other than the hull, or a cabin's cell.
  static bool Column(KwSeaLadderShip ship, Vector3 at, float high, float low, int leave)
  {
    for (var y = high; y >= low; y -= Step)
    {
      var column = new Vector3(at.x, y, at.z);
      var what = ship.Blocked(column, 0f, leave);
      // The hull itself does not count, but any cabin cell does.
      if (what != null && what is not KwAnchorHull || ship.InCabin(column, 0f))
        return true;
    }
    return false;
  }

  /// Where between the clear height and the hit the column is first blocked, bisected.
  static float Meet(KwSeaLadderShip ship, Vector3 from, float clear, float hit, int leave)
  {
    // Five halvings cut the gap to one thirty-second; with a 0.1 step that is about 0.003.
    for (var i = 0; i < 5; i++)
    {
      var mid = (clear + hit) / 2f;
      if (ship.Blocked(new(from.x, mid, from.z), Room, leave) != null) { hit = mid; } else { clear = mid; }
    }
    // Pulled back 0.02 toward clear so the foot rests just off what it hit.
    return hit - 0.02f;
  }
}
