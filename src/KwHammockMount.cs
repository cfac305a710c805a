using UnityEngine;

namespace Broadside {
  // One end of the hammock: where its ropes meet, where it stands, and
  // whether it is a post or an iron hook.
  public readonly struct KwHammockMount {
    public KwHammockMount(bool post, Vector3 rope, Vector3 at, Vector3 face) {
      Post = post;
      Rope = rope;
      Base = at;
      Face = face;
    }

    public bool Post { get; }
    public Vector3 Rope { get; }
    public Vector3 Base { get; }
    // The way it faces: straight up for a post, out from the wall for a hook.
    public Vector3 Face { get; }
    /// <summary>
    /// This is the height of the rope over the base, in kit z. For a hook on an upright wall it is
    /// the small drop to the eye's bottom.
    /// </summary>
    public float Peg => Rope.z - Base.z;
    public string Says => Post ? "a post" : "an iron hook";
  }
}
