namespace Broadside;

using System.Collections.Generic;
using UnityEngine;

/// <summary> Keeps each piece's opening fits for one waterline, so a rebuild
/// only fits the pieces it has not seen yet. </summary>
public sealed class KwShipOpeningCache
{
  /// <summary>
  /// Keyed by piece reference, so a piece that is copied or rebuilt misses and gets fitted again.
  /// </summary>
  private Dictionary<KwBpPiece, List<KwShipOpeningFit>> fits = new();
  private Dictionary<KwBpPiece, List<KwShipOpeningFit>> used = new();
  private float waterline = float.NaN;

  /// <summary> The piece's fits against this line, found once and taken again
  /// until the line varies; <see cref="Keep"/> ends the build's set. </summary>
  public List<KwShipOpeningFit> Of(KwBpPiece piece, KwKeelLines keels, float line)
  {
    // Any change in the waterline drops every fit, since fits depend on it.
    if (line != waterline)
    {
      fits = new Dictionary<KwBpPiece, List<KwShipOpeningFit>>();
      waterline = line;
    }
    if (!fits.TryGetValue(piece, out List<KwShipOpeningFit> found))
      fits[piece] = found = KwShipOpeningFit.Of(piece, keels, line);
    used[piece] = found;
    return found;
  }

  /// <summary> Keeps only the fits used since the last call, so those of
  /// removed pieces are dropped. </summary>
  public void Keep()
  {
    // Pieces used since the last Keep are kept even if the line changed partway through.
    fits = used;
    used = new Dictionary<KwBpPiece, List<KwShipOpeningFit>>();
  }
}
