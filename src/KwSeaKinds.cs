using System.Collections.Generic;
using System.Linq;

namespace Broadside;

/// Which <see cref="KwSeaKind"/> owns a saved part.
public static class KwSeaKinds
{
  /// In the order they are tried.
  public static readonly IReadOnlyList<KwSeaKind> All = [new KwSeaRails(), new KwSeaOpenings(), new KwSeaLadders(), new KwSeaRig()];

  /// The kind that owns this part, or null when it is not one of those kinds's parts.
  public static KwSeaKind Of(KwBpPiece piece) => All.FirstOrDefault(k => k.Owns(piece));

  /// Whether any kind owns it.
  public static bool Owned(KwBpPiece piece) => Of(piece) != null;

  /// Whether some kind already draws this one.
  public static bool DrawsOwn(KwBpPiece piece) => All.Any(k => k.DrawsOwn(piece));

  /// The kind with that name, or null.
  public static KwSeaKind Named(string name) => All.FirstOrDefault(k => k.Name == name);
}
