using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /// One opening in a hull plane, kept apart from its builder's game piece so
  /// its shape, frame and cover can be stated and drawn on their own.

  public sealed class KwOpening
  {
    public const string Door = "door";
    public const string Round = "round";
    public const string Square = "square";
    public const string Rect = "rect";
    public const string Arch = "arch";
    public const string Plain = "plain";
    public const string Heavy = "heavy";
    public const string Iron = "iron";
    public const string None = "none";

    public const string Up = "up";
    public const string Down = "down";
    public const string Shutters = "shutters";

    /// A port's lid.

    public const string Lid = "lid";

    /// A door's one leaf, and the pair of them sharing a doorway.

    public const string Leaf = "door";
    /// <summary>
    /// Leaf has the same value as Door, so a shape of "door" and a cover of "door" read the same
    /// text.
    /// </summary>
    public const string DoubleDoor = "door2";

    /// The walls an opening can be in: the hull's port and starboard sides,
    /// and a raised part's left and right.

    public const string Port = "p";

    public const string Starboard = "s";
    public const string RaisedLeft = "hl";
    public const string RaisedRight = "hr";

    /// <summary>
    /// Keyed by the exact float grow value, so only calls with the same grow share a stored
    /// outline.
    /// </summary>
    private Dictionary<float, List<Vector2>> fitted;

    public KwOpening(int id, string wall, string shape, float u, float sill,
      float width, float height, string frame, string cover)
    {
      Id = id;
      Wall = wall;
      Shape = shape;
      U = u;
      Sill = sill;
      Width = width;
      // A round opening's height is always its width, whatever height is passed in.
      Height = shape == Round ? width : height;
      Frame = frame;
      Cover = cover;
    }

    public int Id { get; }
    public string Wall { get; }
    public string Shape { get; }
    public float U { get; }
    public float Sill { get; }
    public float Width { get; }
    public float Height { get; }
    public string Frame { get; }
    public string Cover { get; }

    public float Top => Sill + Height;
    public float U0 => U - Width / 2f;
    public float U1 => U + Width / 2f;
    public bool IsDoorway => Shape == Door;
    /// Shut off by some cover.
    public bool Covered => Cover != None;
    /// Shut off by a leaf's own hinge in the frame rather than a covering lashed on.
    public bool HasDoor => Cover == Door || Cover == DoubleDoor;
    /// On the port side, the hull's own or a raised part's.

    public bool OnPort => Wall == Port || Wall == RaisedLeft;

    /// The opening's own with its shape, size, frame and cover replaced, for
    /// the measurements only, every other opening left as it was.

    public KwOpening With(string shape, float u, float sill, float width, float height,
      string frame, string cover)
      => new KwOpening(Id, Wall, shape, u, sill, width, height, frame, cover);

    /// The opening's own with its id replaced, so one drawn elsewhere is not
    /// seen as the piece that was drawn there before.

    public KwOpening Numbered(int id) => new KwOpening(id, Wall, Shape, U, Sill, Width, Height, Frame, Cover);

    /// The opening with its station scaled by `across` and its sill, width
    /// and height by `sill`.

    public KwOpening Scaled(float across, float sill)
      => new KwOpening(Id, Wall, Shape, U * across, Sill * sill, Width * sill, Height * sill, Frame, Cover);

    /// The surface the opening is fitted against, set by `On`.

    public KwOpeningSurface Surface { get; private set; }

    /// <summary>
    /// Returns a new opening, leaving this one unfitted. The copy starts with an empty store, so
    /// outlines from before it was fitted are never reused.
    /// </summary>
    public KwOpening On(KwOpeningSurface surface) => new KwOpening(Id, Wall, Shape, U, Sill, Width, Height, Frame, Cover)
      {
        Surface = surface,
      };

    /// The opening's outline grown by `grow`; once fitted against a surface,
    /// each size is worked out once and kept.

    public List<Vector2> Outline(float grow = 0)
    {
      if (Surface == null) return KwOpeningShape.Outline(this, grow);
      fitted ??= new Dictionary<float, List<Vector2>>();
      if (!fitted.TryGetValue(grow, out var outline))
        fitted[grow] = outline = KwOpeningShape.Outline(this, grow);
      // The caller gets a copy, so changing the returned list can't spoil the stored outline.
      return new List<Vector2>(outline);
    }

    /// <summary>
    /// One more than the highest id present; 1 when there are no openings.
    /// </summary>
    public static int Next(IEnumerable<KwOpening> openings)
    {
      int next = 0;
      foreach (var o in openings) next = Mathf.Max(next, o.Id);
      return next + 1;
    }
  }
}
