using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Broadside;

/// <summary>Remembers each hull shape's skin slats, so the same shape is not
/// measured again every time it is asked for.</summary>
public static class KwSkinCache
{
  /// <summary>The most shapes kept; past it the table is emptied and starts over.</summary>
  private const int Kept = 128;

  private static readonly Dictionary<string, IReadOnlyList<KwSkinBox>> made = [];

  /// <returns>The slats <paramref name="key"/> was made of, measuring it only once</returns>
  public static IReadOnlyList<KwSkinBox> Of(string key,
    System.Func<List<KwSkinBox>> make)
  {
    if (made.TryGetValue(key, out IReadOnlyList<KwSkinBox> found)) return found;

    // Clearing everything at the limit keeps memory bounded without tracking which shape was used
    // last.
    if (made.Count >= Kept) made.Clear();
    // A key seen for the first time is always measured; make is never run for one already held.
    return made[key] = make();
  }

  /// <summary>Everything the slats are worked out of, to the nearest millimetre:
  /// the kind, the edge count, each station's position and half-breadths, and
  /// each opening's id, wall, shape, place and size.</summary>
  public static string Key(string kind, int edges, List<Station> stations, List<KwOpening> openings)
  {
    // The edge count is appended straight after the kind, with no separator.
    StringBuilder key = new StringBuilder(kind).Append(edges);
    foreach (Station s in stations)
    {
      key.Append('|').Append(Mm(s.X));
      // Shapes that differ by under half a millimetre round to the same key and share slats.
      foreach (Vector2 h in s.Half) key.Append(',').Append(Mm(h.x)).Append(',').Append(Mm(h.y));
    }

    foreach (KwOpening o in openings)
    {
      // Id, wall and shape are joined with no separators, so distinct values can run together into
      // the same text.
      key.Append('#').Append(o.Id).Append(o.Wall).Append(o.Shape).Append(Mm(o.U)).Append(',').Append(Mm(o.Sill));
      key.Append(',').Append(Mm(o.Width)).Append(',').Append(Mm(o.Height));
    }

    return key.ToString();
  }

  private static int Mm(float metres) => Mathf.RoundToInt(metres * 1000f);
}
