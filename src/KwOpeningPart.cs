using UnityEngine;

namespace Broadside
{
  /// A standing part's openings drawn on it: the frames and the shut leaves
  /// under one holder, made again whenever the part is.

  public static class KwOpeningPart
  {
    public const string Holder = "openings";

    public static void Fit(GameObject part, string tool, string saved, KwBiomeTier tier)
    {
      Transform old = part.transform.Find(Holder);
      if (old != null) Object.Destroy(old.gameObject);
      if (KwOpeningText.Of(saved).Count == 0) return;
      var holder = new GameObject(Holder) { layer = part.layer };
      holder.transform.SetParent(part.transform, false);
      int i = 0;
      foreach ((Material material, Mesh mesh) in KwPartMeshes.Dressed(tool, saved, true, tier, KwSeatAt.World(part.transform)))
        Drawn(holder.transform, "part" + i++, mesh, material);
    }

    /// One mesh under the parent, in place of any of the same name.
    public static void Drawn(Transform parent, string name, Mesh mesh, Material material)
    {
      Transform old = parent.Find(name);
      if (old != null) Object.Destroy(old.gameObject);
      var made = new GameObject(name) { layer = parent.gameObject.layer };
      made.transform.SetParent(parent, false);
      made.AddComponent<MeshFilter>().sharedMesh = mesh;
      made.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
  }
}
