/*
 * Builds the hammock's end fittings in kit space, with z up, as meshes through Solid and as box
 * colliders. Posts and Hooks walk both ends of a spec and draw each end as either a post or a wall
 * hook. Boxes adds matching BoxCollider children to a model. Post and PostBoxes take their level
 * heading from Inward and reuse the same numbers, so the colliders cover the drawn foot and toe.
 * HookRope, used by the rope rules, puts the rope where Hook draws the bottom of its eye ring.
 */
using UnityEngine;

namespace Broadside {
  // The hammock's posts and hooks, as meshes and colliders, in kit space.
  public static class KwHammockParts {
    public const float PostRadius = 0.065f;
    public const float Cap = 0.17f;
    public const float Foot = 0.42f;
    public const float Toe = 0.45f;
    public const float PegIn = 0.14f;
    public const float Shank = 0.053f;
    public const float Eye = 0.022f;
    const int Links = 8;
    static readonly Vector3 Up = new Vector3(0f, 0f, 1f);
    static readonly float[] Sides = { -1f, 1f };

    /// <summary>
    /// The shoulder sits 0.075 out along face, and the rope point is one eye radius below it; with
    /// a level face the ring's axis is Up, so this is the ring's lowest point.
    /// </summary>
    public static Vector3 HookRope(Vector3 at, Vector3 face, Vector3 up)
      => at + face * 0.075f - up * Eye;

    public static void Posts(MeshBuilder b, KwHammockSpec spec) {
      foreach (var end in new[] { spec.A, spec.B }) if (end.Post) Post(b, end);
    }
    public static void Hooks(MeshBuilder b, KwHammockSpec spec) {
      foreach (var end in new[] { spec.A, spec.B }) if (!end.Post) Hook(b, end);
    }

    // Level way from a post's base towards its rope; otherwise towards the
    // middle along x.
    public static Vector3 Inward(KwHammockMount end) {
      var f = end.Rope - end.Base;
      f.z = 0f;
      // Hooks always take the fallback, as does a post whose rope is straight over its base; a
      // base at x = 1.3 gives (-1, 0, 0).
      return end.Post && f.sqrMagnitude > 1e-6f ? f.normalized
        : new Vector3(end.Base.x > 0f ? -1f : 1f, 0f, 0f);
    }

    public static void Post(MeshBuilder b, KwHammockMount end) {
      var ground = end.Base;
      var inward = Inward(end);
      var side = new Vector3(-inward.y, inward.x, 0f);

      Solid.Log(b, ground, ground + Up * (end.Peg + Cap), PostRadius, 8);
      // Half-extents give a foot 0.84 across, 0.14 along and 0.11 high, the size PostBoxes gives
      // col_foot.
      Slab(b, ground + Up * 0.055f, side * Foot, inward * 0.07f, Up * 0.055f);
      // The toe runs 0.45 inward from the base and is 0.12 wide and 0.09 high, matching col_toe.
      Slab(b, ground + inward * 0.225f + Up * 0.045f,
        inward * 0.225f, side * 0.06f, Up * 0.045f);
      foreach (var s in Sides)
        Solid.Log(b, ground + Up * 0.62f, ground + side * (s * 0.35f) + Up * 0.1f, 0.030f, 6);
      Solid.Log(b, ground + Up * 0.5f, ground + inward * 0.39f + Up * 0.08f, 0.030f, 6);

      var eye = ground + Up * end.Peg;
      // The peg reaches the rope point's x and y at peg height, plus 0.025 further inward, and the
      // upright stub stands at that end.
      var ropeEnd = new Vector3(end.Rope.x, end.Rope.y, eye.z) + inward * 0.025f;
      Solid.Log(b, eye + inward * 0.055f, ropeEnd, 0.020f, 6);
      Solid.Log(b, ropeEnd - Up * 0.015f, ropeEnd + Up * 0.06f, 0.018f, 6);
    }

    // A wall plate, a shank, and an eye ring at its end.
    public static void Hook(MeshBuilder b, KwHammockMount end) {
      var wall = end.Base;
      var face = end.Face;
      var ring = Ring(end);
      var shoulder = wall + face * 0.075f;
      Solid.Log(b, wall - face * 0.004f, wall + face * 0.01f, 0.03f, 8);
      // The shank reaches 0.053 out, which is 0.075 less the 0.022 eye radius, so it ends on the
      // ring's wall-side point.
      Solid.Log(b, wall - face * 0.02f, wall + face * Shank, 0.009f, 6);
      // Eight straight links run round the shoulder; at i + 1 = 8, t is 2π, which closes the ring
      // on its first point.
      for (var i = 0; i < Links; i++)
        Solid.Log(b, shoulder + Round(face, ring, i) * Eye,
          shoulder + Round(face, ring, i + 1) * Eye, 0.007f, 4);
    }

    // The way up along the hook's own plane, so its eye catches the rope.
    static Vector3 Ring(KwHammockMount end) {
      // This is Up with its part along Face removed; a hook facing nearly straight up or down
      // leaves under 0.1 squared, and Inward is used instead.
      var up = Up - end.Face * Vector3.Dot(Up, end.Face);
      return up.sqrMagnitude > 0.1f ? up.normalized : Inward(end);
    }
    static Vector3 Round(Vector3 face, Vector3 ring, int i) {
      var t = i * 2f * Mathf.PI / Links;
      return face * Mathf.Cos(t) + ring * Mathf.Sin(t);
    }

    // A box about its centre, half-extents along x, y and z.
    static void Slab(MeshBuilder b, Vector3 centre, Vector3 x, Vector3 y, Vector3 z) {
      Solid.Hexa(b, new[] {
        centre - x - y - z, centre + x - y - z, centre + x + y - z, centre - x + y - z,
        centre - x - y + z, centre + x - y + z, centre + x + y + z, centre - x + y + z
      });
    }

    public static void Boxes(Transform model, KwHammockSpec spec) {
      foreach (var end in new[] { spec.A, spec.B }) {
        // The 0.13 depth lies along the facing, so the box spans from 0.03 behind the wall to 0.1
        // out.
        if (!end.Post) Box(model, "col_hook", end.Base + end.Face * 0.035f,
          Facing(end.Face), new Vector3(0.07f, 0.07f, 0.13f));
        else PostBoxes(model, end);
      }
    }
    static void PostBoxes(Transform model, KwHammockMount end) {
      var ground = end.Base;
      var inward = Inward(end);
      var height = end.Peg + Cap;
      // Sizes are in Unity's frame with y up, while centres are given in kit space; 0.13 is twice
      // PostRadius.
      Box(model, "col_post", ground + Up * (height * 0.5f),
        Quaternion.identity, new Vector3(0.13f, height, 0.13f));
      var turn = Quaternion.LookRotation(KwMesh.ToUnity(inward), Vector3.up);
      Box(model, "col_foot", ground + Up * 0.055f, turn,
        new Vector3(0.84f, 0.11f, PegIn));
      Box(model, "col_toe", ground + inward * 0.225f + Up * 0.045f,
        turn, new Vector3(0.12f, 0.09f, Toe));
    }

    static Quaternion Facing(Vector3 face) {
      var forward = KwMesh.ToUnity(face);
      // LookRotation needs an up hint that is not parallel to forward, so a hook facing within |y|
      // > 0.9 of vertical uses Vector3.forward.
      return Quaternion.LookRotation(forward,
        Mathf.Abs(forward.y) > 0.9f ? Vector3.forward : Vector3.up);
    }

    public static void Box(Transform model, string name, Vector3 centre,
        Quaternion turn, Vector3 size, int layer = -1) {
      var go = new GameObject(name) {
        layer = layer >= 0 ? layer : model.gameObject.layer
      };
      // Passing false keeps the given values as local ones, so each collider sits relative to the
      // model.
      go.transform.SetParent(model, false);
      go.transform.SetLocalPositionAndRotation(KwMesh.ToUnity(centre), turn);
      go.AddComponent<BoxCollider>().size = size;
    }
  }
}
