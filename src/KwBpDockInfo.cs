/*
 * Measures a dry dock once its pieces are found. KwBpDockInfo takes the pieces, the stern frame
 * and the kind, and fixes Length from the farthest piece. KwBpDockKind is one of two fixed kinds,
 * guide or block, and Of picks the kind from a placed piece's prefab hash.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  /// <summary>A dry dock: its pieces, the frame they are measured from and their kind. Length reaches from the frame to the far end of the last piece.</summary>
  public sealed class KwBpDockInfo {
    public KwBpDockInfo(List<Piece> pieces, Transform frame, KwBpDockKind kind) {
      Pieces = pieces;
      Frame = frame;
      Kind = kind;
      // far starts at 0, so pieces behind the frame never shorten the dock. Guides at 0, 4 and 8 m
      // give 8 + 4 = 12 m.
      float far = 0;
      foreach (Piece piece in pieces)
        far = Mathf.Max(far, Vector3.Dot(piece.transform.position - frame.position, frame.forward));
      Length = far + kind.Length;
    }

    public List<Piece> Pieces { get; }
    public Transform Frame { get; }
    public KwBpDockKind Kind { get; }
    public float Length { get; }
    public float Width => Kind.Width;
    /// <summary>
    /// For example, "3 keel block guides, 12 m".
    /// </summary>
    public string Label => $"{Pieces.Count} {(Pieces.Count == 1 ? Kind.One : Kind.Many)}, {Length:0} m";
  }

  public sealed class KwBpDockKind {
    public const float GuideReach = 16f;
    public const float BlockGap = 5f;
    public static readonly KwBpDockKind Guide = new("KW_dockguide", 4f, 32f,
        "keel block guide", "keel block guides");
    public static readonly KwBpDockKind Block = new("KW_keelcradle", 1f, 32f,
        "keel block", "keel blocks") { Gap = BlockGap };

    private KwBpDockKind(string prefab, float length, float width, string one, string many) {
      Hash = prefab.GetStableHashCode();
      Length = length;
      Width = width;
      One = one;
      Many = many;
    }

    public int Hash { get; }
    public float Length { get; }
    public float Gap { get; private set; }
    public float Width { get; }
    public string One { get; }
    public string Many { get; }

    public static KwBpDockKind Of(Piece piece) {
      var view = piece != null ? piece.m_nview : null;
      // A missing or invalid view gives 0, and that hash matches neither kind.
      int prefab = view != null && view.IsValid() ? view.GetZDO().GetPrefab() : 0;
      return prefab == Guide.Hash ? Guide : prefab == Block.Hash ? Block : null;
    }
  }
}
