using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{

  /* What the prefab looks like, drawn at load from the shape rather than brought along with it.
   *
   * Model holds the posts and hooks, and Sling is its child, holding the cloth, the bars and the ropes, with the spawn point under it. The cloth's collider sits on the nonsolid piece layer. */
  public static class KwHammockModel
  {
    /// <summary>
    /// SlingPath must stay equal to ModelName and SlingName joined.
    /// </summary>
    public const string ModelName = "model", SlingName = "sling", SpawnName = "spawnpoint", HooksName = "hooks", SlingPath = "model/sling";
    /// <summary>
    /// The only child the copied bed keeps.
    /// </summary>
    private const string Kept = "PlayerBase";

    // Thickness of the ropes.
    private const float Rope = 0.018f;

    // The bed it was copied from is stripped and dressed in the standard shape.
    public static void Wear(GameObject hammock) {
      Strip(hammock);
      Dress(hammock, KwHammockSpec.Standard, null);
    }

    /* Removes the copied bed's children, except the player base, and its own renderers, mesh filters, LOD groups and solid colliders. */
    private static void Strip(GameObject hammock) {
      // Walked backwards, because DestroyImmediate removes a child at once and shifts the indices.
      for (int child = hammock.transform.childCount - 1; child >= 0; child--) {
        GameObject hung = hammock.transform.GetChild(child).gameObject;
        if (hung.name != Kept) Object.DestroyImmediate(hung);
      }
      foreach (System.Type type in new[] { typeof(LODGroup), typeof(Renderer), typeof(MeshFilter) })
        foreach (Component component in hammock.GetComponents(type)) Object.DestroyImmediate(component);
      // Trigger colliders are kept.
      foreach (Collider collider in hammock.GetComponents<Collider>())
        if (!collider.isTrigger) Object.DestroyImmediate(collider);
    }

    /* Builds the model for a shape, replacing whatever was drawn before, and returns the sling and its resting turn. */
    public static (Transform sling, Quaternion deckRoll) Dress(GameObject hammock, KwHammockSpec spec, List<Object> made) {
      Transform model = Model(hammock);
      Clear(model);
      KwHammockSling sling = new KwHammockSling(spec);

      // Colliders and boxes are always built. Meshes are made only where rendering is possible.
      if (KwIcons.CanRender) Draw(model, spec, made);
      KwHammockParts.Boxes(model, spec);
      int nonsolid = LayerMask.NameToLayer("piece_nonsolid");
      KwHammockParts.Box(model, "col_cloth", new Vector3(0f, 0f, spec.Bars - 0.5f * 0.05f), Quaternion.identity, new Vector3(0.90000004f, 0.3f, sling.Length), nonsolid >= 0 ? nonsolid : -1);
      Transform grip = Sling(model, sling, made);
      // The bed respawns at the point under the sling.
      hammock.GetComponent<Bed>().m_spawnPoint = Spawn(grip, sling);
      Worn(hammock.GetComponent<WearNTear>(), model.gameObject);
      return (grip, sling.Rest);
    }

    // The transform everything drawn hangs from: kept when the prefab already has one, and otherwise built.
    private static Transform Model(GameObject hammock) {
      Transform existing = hammock.transform.Find(ModelName);
      if (existing != null) return existing;

      GameObject made = new GameObject(ModelName) { layer = hammock.layer };
      made.transform.SetParent(hammock.transform, false);
      made.AddComponent<MeshFilter>();
      made.AddComponent<MeshRenderer>();
      return made.transform;
    }

    private static void Clear(Transform model) {
      // Cleared here, and set again only when an end has a post.
      model.GetComponent<MeshFilter>().sharedMesh = null;
      for (int child = model.childCount - 1; child >= 0; child--) {
        Transform hung = model.GetChild(child);
        // Object.Destroy waits until the end of the frame. Hiding and detaching first keeps the
        // old children out of lookups by name and off the screen in the meantime.
        hung.gameObject.SetActive(false);
        hung.SetParent(null, false);
        Object.Destroy(hung.gameObject);
      }
    }

    // The posts on the model itself, the hooks as a child of it in iron.
    private static void Draw(Transform model, KwHammockSpec spec, List<Object> made) {
      MeshBuilder posts = new MeshBuilder(Vector3.zero), fittings = new MeshBuilder(Vector3.zero);
      KwHammockParts.Posts(posts, spec);
      KwHammockParts.Hooks(fittings, spec);

      if (spec.A.Post || spec.B.Post) model.GetComponent<MeshFilter>().sharedMesh = Keep(posts.ToMesh("BS_hammock_frame"), made);
      if (KwPrefabs.Planks != null) model.GetComponent<MeshRenderer>().sharedMaterial = KwPrefabs.Planks;
      if (spec.Hooks) Part(model, HooksName, Keep(fittings.ToMesh("BS_hammock_hooks"), made), KwOpeningLooks.Iron);
    }

    private static Mesh Keep(Mesh mesh, List<Object> made) {
      // With a list, every generated mesh is recorded in it; with null, nothing is.
      made?.Add(mesh);
      return mesh;
    }

    private static GameObject Part(Transform parent, string name, Mesh mesh, Material material) {
      GameObject piece = new GameObject(name) { layer = parent.gameObject.layer };
      piece.transform.SetParent(parent, false);
      piece.AddComponent<MeshFilter>().sharedMesh = mesh;
      MeshRenderer renderer = piece.AddComponent<MeshRenderer>();
      if (material != null) renderer.sharedMaterial = material;
      return piece;
    }

    /* The sling at its middle and resting turn, carrying the cloth, the bars and one line per rope. */
    private static Transform Sling(Transform model, KwHammockSling sling, List<Object> made) {
      Transform body = new GameObject(SlingName) { layer = model.gameObject.layer }.transform;
      body.SetParent(model, false);
      body.SetLocalPositionAndRotation(KwMesh.ToUnity(sling.Middle), sling.Rest);
      // Without rendering, the sling is an empty transform that still carries the spawn point.
      if (!KwIcons.CanRender) return body;

      Part(body, "cloth", Keep(KwHammockShape.ClothMesh(sling, "BS_hammock_cloth"), made), KwHammockCloth.Material);
      Part(body, "bars", Keep(KwHammockShape.BarsMesh(sling, "BS_hammock_bars"), made), KwPrefabs.Planks);

      int rope = 0;
      foreach ((Vector3 tail, Vector3 ring) in sling.Ropes())
        KwSailRigging.Line(body, "rope_" + rope++, KwSailCloth.Rope, Rope, new List<Vector3> { sling.In(tail), sling.In(ring) });
      return body;
    }

    // Where somebody lying in it comes to life.
    private static Transform Spawn(Transform sling, KwHammockSling shape) {
      Transform point = new GameObject(SpawnName) { layer = sling.gameObject.layer }.transform;
      point.SetParent(sling, false);
      // The inverse of Rest undoes the sling's roll, so the spawn point faces as the model does.
      point.SetLocalPositionAndRotation(KwMesh.ToUnity(shape.In(shape.Lying)), Quaternion.Inverse(shape.Rest));
      return point;
    }

    // One model for new, worn and broken alike, and none of the bed's wet, snow or fragment states.
    private static void Worn(WearNTear wear, GameObject model) {
      // Every state shows the same model, and the bed's wet, snow and fragment states are removed.
      wear.m_new = wear.m_worn = wear.m_broken = model;
      wear.m_wet = wear.m_fragmentRoots = wear.m_snow = wear.m_snowWorn = wear.m_snowBroken = null;
      wear.m_colliders = null;
    }
  }
}
