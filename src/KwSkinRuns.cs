using System;
using UnityEngine;

#nullable disable
namespace Broadside;

// The runs laid along a sheet: boxes so many bays wide as still fit the sheet's surface
// within reach.
public static class KwSkinRuns {
  // The longest run of bays from bay i at rank j whose box still fits; box is the last one
  // that fitted, or the default where only one bay does.
  public static int Of(KwSkinSheet sheet, int i, int j, float stand, float reach,
      out KwSkinBox box) {
    box = default;
    var n = 1;
    // n counts bays already fitted; growth stops before reaching sheet.Last or at the first box
    // that fails, so the run never passes a misfit.
    while (i + n < sheet.Last && Fits(sheet, i, j, n + 1, stand, reach, out var grown)) {
      box = grown;
      n++;
    }
    return n;
  }

  // Whether a box over n bays from i at rank j fits its four corners within reach, with every
  // inner bay's corners on it too.
  private static bool Fits(KwSkinSheet sheet, int i, int j, int n, float stand, float reach,
      out KwSkinBox box) {
    var a = sheet.Point(i, j, 0, 0);
    var b = sheet.Point(i, j, 0, 1);
    var c = sheet.Point(i + n - 1, j, 1, 0);
    var d = sheet.Point(i + n - 1, j, 1, 1);
    // The box is rejected if the fit itself fails, its own fit reach exceeds reach, or any corner
    // lies farther than reach off it.
    if (!KwSkinFit.Of(a, b, c, d, sheet.Out(i, j), stand, 0, out box, out var reachesBox)
        || reachesBox > reach || KwSkinFit.Over(box, a, b, c, d) > reach) return false;
    // Inner bay edges are tested too, so a bulge between the end corners cannot hide under a box
    // fitted only at its ends.
    for (var di = 1; di < n; di++)
      if (!On(box, stand, sheet.Point(i + di, j, 0, 0), reach)
          || !On(box, stand, sheet.Point(i + di, j, 0, 1), reach))
        return false;
    return true;
  }

  // Whether a point lies within reach of the box's plane and inside the box's face.
  private static bool On(KwSkinBox box, float stand, Vector3 p, float reach) {
    var rel = p - KwSkinFit.Plane(box, stand);
    var face = box.Face;
    var along = Vector3.Dot(rel, box.Along);
    var up = Vector3.Dot(rel, box.Up);
    return Mathf.Abs(Vector3.Dot(rel, box.Out)) <= reach && face.Contains(new Vector2(along, up));
  }
}
