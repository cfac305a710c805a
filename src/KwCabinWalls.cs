using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside {

  /// <summary>The cabin's two end bulkheads and two main walls, each along the deck and up to the head, measured from the hull
  /// (<see cref="KwCabinOutline"/>) rather than guessed.</summary>
  public static class KwCabinWalls {
    const float BandDrop = 0.05f;

    /// <summary>Where the wall's foot is cut: a little below the cabin's floor.</summary>
    public static float Foot(KwCabinSpec spec) { return spec.Floor - BandDrop; }
    /// <summary>Where the wall stops: just under the ceiling this cabin was given.</summary>
    public static float Head(KwCabinSpec spec) {
      // 8 cm under the ceiling.
      return spec.Top - 0.08f;
    }

    public static List<KwCabinWall> Of(KwCabinSpec spec) {
      var walls = new List<KwCabinWall>();
      // Walls are added back, left, front, right; a closed end or a side at the hull gets no wall.
      if (spec.Unbuilt != null) return walls;                               // a cabin that could not be built has no walls
      if (!KwCabinOutline.Closed(spec, spec.Back)) walls.Add(Bulkhead(spec, false));
      if (!spec.Left.AtHull) walls.Add(Side(spec, true));
      if (!KwCabinOutline.Closed(spec, spec.Front)) walls.Add(Bulkhead(spec, true));
      if (!spec.Right.AtHull) walls.Add(Side(spec, false));
      return walls;
    }

    /// <summary>The heights a wall's sections run through, every quarter metre from <paramref name="from"/>, with the head as the last.</summary>
    public static List<float> Heights(KwCabinSpec spec, float from) {
      var zs = new List<float>();
      // The 0.01 margin keeps a height right under the head from sitting next to the head itself.
      for (float z = from; z < Head(spec) - 0.01f; z += 0.25f) zs.Add(z);
      zs.Add(Head(spec));
      return zs;
    }

    /// <summary>An end wall at the back or front inset, running from one side to the other: each height's section reaches out from the
    /// centreline to where <see cref="KwCabinOutline.Reach"/> puts that side.</summary>
    public static KwCabinWall Bulkhead(KwCabinSpec spec, bool front) {
      var x = front ? spec.X1 : spec.X0;           // where the wall's face is
      var band = Heights(spec, Foot(spec));
      var port = band.ConvertAll(z => KwCabinOutline.Reach(spec, spec.Left, x, z));
      var star = band.ConvertAll(z => KwCabinOutline.Reach(spec, spec.Right, x, z));
      float toward, sense, deep;
      // The back wall starts on the starboard side and runs to port, the front wall the other way,
      // so each face looks into the cabin.
      if (!front) { toward = -star.Max(); sense = 1f; deep = port.Max(); }
      else { toward = port.Max(); sense = -1f; deep = port.Max(); }
      // Each wall's length is the widest port reach plus the widest starboard reach across all its
      // heights.
      deep += star.Max();
      var path = new List<Vector2> { new Vector2(x, toward), new Vector2(x, toward + sense * deep) };
      var outline = new List<Vector2>();
      // One side from the foot up, the other back down.
      var side = front ? port : star.ConvertAll(r => -r);                       // seen from outside the ship the bow end's sides are mirrored
      var other = front ? star.ConvertAll(r => -r) : port;
      // Outline x is the distance from the path's start: the reach minus the start, flipped by the
      // sense.
      for (int i = 0; i < band.Count; i++) { var dragged = side[i]; outline.Add(new Vector2((dragged - toward) * sense, band[i])); }
      for (int i = band.Count - 1; i >= 0; i--) { var dragged = other[i]; outline.Add(new Vector2((dragged - toward) * sense, band[i])); }
      return new KwCabinWall(front ? "front" : "back", path, outline).Cut(spec.Openings);
    }

    /// <summary>A main wall along the deck at the reference height, from the foot up to the head.</summary>
    public static KwCabinWall Side(KwCabinSpec spec, bool left) {
      var side = left ? spec.Left : spec.Right;               // its own side's limits
      var xs = KwCabinOutline.Xs(spec);
      // The right wall's stations are reversed so its u runs from front to back.
      if (!left) xs.Reverse();                                // walked the other way so the outline reads front to back
      var path = xs.ConvertAll(x => new Vector2(x, (left ? 1 : -1) * KwCabinOutline.Reach(spec, side, x, spec.Ref)));
      float length = 0f;
      for (int i = 1; i < path.Count; i++) length += Vector2.Distance(path[i - 1], path[i]);
      var foot = Foot(spec);
      var head = Head(spec);
      // A side wall's outline is a plain rectangle from the foot to the head along the whole path.
      var outline = new List<Vector2> { new Vector2(0f, foot), new Vector2(length, foot), new Vector2(length, head), new Vector2(0f, head) };
      return new KwCabinWall(left ? "left" : "right", path, outline).Cut(spec.Openings);
    }

    /// <summary>The unsigned area of a polygon, by the shoelace formula.</summary>
    public static float Area(List<Vector2> outline) {
      float sum = 0f;
      for (int i = 0; i < outline.Count; i++) {
        var a = outline[i]; var b = outline[(i + 1) % outline.Count];
        sum += a.x * b.y - b.x * a.y;
      }
      return Mathf.Abs(sum) / 2f;
    }
  }
}
