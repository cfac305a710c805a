using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  // One station of the skin: its position along the keel and its half girth,
  // from the keel out to the sheer.
  public sealed class Station {
    /// <summary>
    /// Half runs from the keel out to the sheer on one side only; the other side is its mirror.
    /// </summary>
    public Station(float x, Vector2[] half) { X = x; Half = half; }
    public float X { get; }
    public Vector2[] Half { get; }
  }

  // A designed kit piece: its stations, its deck and whatever hangs off it.
  public sealed class KwDef {
    public KwDef(string name, string label, string kind) {
      Name = name;
      Label = label;
      Kind = kind;
    }

    public string Name { get; }
    public string Label { get; }
    public string Kind { get; }
    public List<Station> Stations { get; set; } = new();
    public string Description { get; set; }
    public bool FlatFore { get; set; }
    public bool FlatAft { get; set; }
    // The height the transom boards' courses are counted from.
    public float Level { get; set; }
    /// <summary>
    /// Rib-ended kits are the ones a keel seat gives a profile to.
    /// </summary>
    public bool RibStart { get; set; }
    public bool RibEnd   { get; set; }
    // The deck height at the first station; a different one at the last rakes
    // the deck between them.
    public float DeckZ { get; set; }
    /// <summary>
    /// NaN means no rake: the deck stays level at DeckZ.
    /// </summary>
    public float DeckZEnd { get; set; } = float.NaN;
    // The deck's outline; derived from the stations when there is none.
    public List<Vector2> Edge { get; set; }
    // Extra parts, each placed in kit space with its own shape.
    public List<(string prefab, Vector3 position, Action<MeshBuilder> shape)> Parts { get; } = new();
    // Kit-space snap points.
    public List<(string prefab, Vector3 position)> Snaps { get; } = new();
    // Cut out of the deck.
    public List<UnityEngine.Rect> Holes { get; } = new();
    // Cut from the wall.
    public List<KwOpening> Openings { get; } = new();
    public bool Support { get; set; }
    public Action<GameObject> Setup { get; set; }
    public Func<ZNetScene, GameObject, GameObject> Model { get; set; }
    public Action<MeshBuilder> Shape { get; set; }
    // The mesh's pivot on the deck plane.
    public Vector2 Pivot { get; set; } = Vector2.zero;
    // How the deck's boards are laid; none for a plain slab.
    public KwDeckLayout Boards { get; set; }
    /// <summary>
    /// Feeds the deck boards' seed.
    /// </summary>
    public int Seed { get; set; }
    public bool Wood { get; set; }
  }
}
