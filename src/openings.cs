using System.Collections.Generic;
using UnityEngine;

#nullable disable
namespace Broadside;

// A skin's sheets cover whole bays, so each sheet's box is cut by the openings that lie in
// the hull's wall over those bays.
public readonly struct KwSkinBore {
  public KwSkinBore(string wall, Vector3[] points, Vector3 middle, float reach) {
    Wall = wall; Points = points; Middle = middle; Reach = reach;
  }

  public string Wall { get; }
  public Vector3[] Points { get; }
  public Vector3 Middle { get; }
  public float Reach { get; }
}

public static class KwSkinOpenings {
  private const float Near = .3f;  // how far off a box's face an opening still counts

  // The openings' frames: each outline at the face's proud, flush and thick depths, with the
  // middle of those points and how far they reach from it.
  public static List<KwSkinBore> Of(List<KwOpening> openings) {
    // Empty when no opening has a surface; an opening without one yields no bore.
    List<KwSkinBore> bores = [];
    foreach (var opening in openings) {
      var surface = opening.Surface;
      if (surface == null) continue;

      var points = new List<Vector3>();
      foreach (var uv in opening.Outline(0))
        foreach (var dz in new[] {surface.Proud, 0f, -surface.Thick})
          points.Add(surface.Point(uv.x, uv.y, dz));
      var middle = Vector3.zero;
      // Each point adds its share, so middle is the plain mean of all points.
      points.ForEach(p => middle += p / points.Count);
      var reach = 0f;
      // Reach is the farthest point from the middle, so a sphere of that radius holds the whole
      // bore.
      points.ForEach(p => reach = Mathf.Max(reach, (p - middle).magnitude));
      bores.Add(new KwSkinBore(opening.Wall, points.ToArray(), middle, reach));
    }
    return bores;
  }

  // The pieces of a box left around the openings in its wall. A box no frame overlaps stays
  // whole.
  public static List<KwSkinBox> Cut(KwSkinBox box, List<KwSkinBore> bores, string wall) {
    var frames = new List<Rect>();
    var face = box.Face;
    var boxReach = box.Size.magnitude / 2;
    foreach (var bore in bores) {
      if (bore.Wall != wall) continue;
      // Spheres that do not touch cannot overlap, so the costlier projection is skipped; squares
      // avoid a root.
      if ((bore.Middle - box.Centre).sqrMagnitude >= (bore.Reach + boxReach) * (bore.Reach + boxReach))
        continue;
      if (Seen(box, bore.Points, out var frame) && frame.Overlaps(face))
        frames.Add(frame);
    }
    // The same box comes back unchanged, not a copy, when nothing cuts it.
    if (frames.Count == 0) return [box];

    var pieces = KwOpeningBoxes.Apart(face, frames);
    // Each leftover rectangle is widened before it becomes a part, so slivers at the face's edge
    // keep a usable size.
    return pieces.ConvertAll(r => box.Part(Widened(r, face)));
  }

  // The frame measured in the box's own panel. A bore that lies wholly farther than Near off
  // the box's face does not count.
  private static bool Seen(KwSkinBox box, Vector3[] points, out Rect bore) {
    var first = Vector2.positiveInfinity;
    var last = Vector2.negativeInfinity;
    var low = float.MaxValue;
    var high = float.MinValue;
    foreach (var p in points) {
      var rel = p - box.Centre;
      // Coordinates are relative to the box centre, so the rect is in the face's own panel and can
      // be compared with box.Face.
      var uv = new Vector2(Vector3.Dot(rel, box.Along), Vector3.Dot(rel, box.Up));
      first = Vector2.Min(first, uv);
      last = Vector2.Max(last, uv);
      var depth = Vector3.Dot(rel, box.Out);
      low = Mathf.Min(low, depth);
      high = Mathf.Max(high, depth);
    }
    bore = Rect.MinMaxRect(first.x, first.y, last.x, last.y);
    // True when the bore's depth range overlaps the band from -Near to Near, even if it passes
    // through the face.
    return low < Near && high > -Near;
  }

  // A narrow piece that abuts the face's edge keeps its far end and is widened toward and past
  // that edge to a minimum span.
  private static Rect Widened(Rect r, Rect face) {
    var span = .12f;
    // Only a narrow piece touching an edge grows, out across that edge; e.g. width .05 at xMin
    // becomes .12 wide, ending where it ended.
    if (r.width < span && r.xMin <= face.xMin + .0001f) r.xMin = r.xMax - span;
    else if (r.width < span && r.xMax >= face.xMax - .0001f) r.xMax = r.xMin + span;
    if (r.height < span && r.yMin <= face.yMin + .0001f) r.yMin = r.yMax - span;
    else if (r.height < span && r.yMax >= face.yMax - .0001f) r.yMax = r.yMin + span;
    return r;
  }
}
