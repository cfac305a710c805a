using System;
using UnityEngine;

namespace Broadside
{
  /// A leaf's own game object, swung about its hinge bolts while its covered
  /// opening opens and shuts, with the door's own sounds at both ends of the run.

  public static class KwLeafSwing
  {
    public const float PerSecond = 2f;

    /// <summary>
    /// Looked up once and then kept for every later sound.
    /// </summary>
    private static Door door;

    /// Builds the leaf's object with its collider and, where the ship is
    /// drawn, its wood and strap meshes.

    public static GameObject Make(Transform holder, KwLeafPlan leaf, string name, KwBiomeTier tier)
    {
      var o = new GameObject(name) { layer = holder.gameObject.layer };
      o.transform.SetParent(holder, false);
      // The leaf sits at its hinge, so swinging it in Pose turns it about the hinge.
      o.transform.SetLocalPositionAndRotation(KwMesh.ToUnity(leaf.Hinge), leaf.Turn);
      var box = o.AddComponent<BoxCollider>();
      box.center = leaf.Box.Item1;
      box.size = leaf.Box.Item2;
      // Where the ship isn't drawn the leaf still gets its collider, but no meshes.
      if (!KwShipBody.Drawn) return o;
      var stood  = new MeshBuilder(Vector3.zero);
      var strap = new MeshBuilder(Vector3.zero);
      KwOpeningLeafMesh.Draw(stood, strap, leaf, KwOpeningLeafMesh.Own, tier);
      var wood  = leaf.Door ? KwDoorLooks.Wood(tier) : KwOpeningLooks.Wood(tier);
      KwOpeningPart.Drawn(o.transform, "wood",  stood.ToMesh("KW_opening_leaf"), wood);
      KwOpeningPart.Drawn(o.transform, "iron", strap.ToMesh("KW_opening_straps"), KwOpeningLooks.Iron);
      return o;
    }

    /// The shut pose with the swing laid over it, turned about the plan's pivot.

    public static void Pose(Transform leaf, Quaternion shut, KwLeafPlan plan, float stage)
    {
      var swing = Swing(plan, stage);
      var pivot = plan.Pivot(stage);
      leaf.localRotation = shut * swing;
      // Keeps the pivot point where it is while the leaf turns about it.
      leaf.localPosition = KwMesh.ToUnity(plan.Hinge) + shut * (pivot - swing * pivot);
    }

    /// The swing alone, whichever side the run is going.

    public static Quaternion Swing(KwLeafPlan plan, float stage) => KwTurns.About(
      Mathf.Sign(stage) * Mathf.SmoothStep(0f, plan.Angle, Mathf.Abs(stage)), Vector3.right);

    /// The way a held door yields, away from whoever opened it; a lid has
    /// nothing to yield to and always goes the same.

    public static int Way(Transform leaf, Quaternion shut, KwLeafPlan plan, Vector3 player)
    {
      if (!plan.Door) return 1;
      var world = (leaf.parent != null ? leaf.parent.rotation : Quaternion.identity) * shut;
      // Returns -1 when the player is on the leaf's forward side, so the door swings away from
      // them.
      return Vector3.Dot(world * Vector3.forward, player - leaf.position) > 0f ? -1 : 1;
    }

    /// The wooden door's sound, left out where the ship isn't drawn or the
    /// leaf is quiet.

    public static void Sound(Transform leaf, KwLeafPlan plan, bool open)
    {
      if (!KwShipBody.Drawn || ZNetScene.instance == null || plan.Quiet) return;
      // A missing prefab or component leaves door null, and every sound after that is skipped.
      door ??= ZNetScene.instance.GetPrefab("wood_door")?.GetComponent<Door>();
      var list = open ? door?.m_openEffects : door?.m_closeEffects;
      if (list == null) return;
      list.Create(leaf.position, leaf.rotation);
    }

    /// What the leaf is, as the piece's own parts refer to it.

    public static string Name(KwLeafPlan plan)
    {
     return plan.Opening.Cover switch
     {
      KwOpening.Leaf       => "Door",
      KwOpening.DoubleDoor => "Double door",
      KwOpening.Up          => "Gunport lid",
      KwOpening.Down        => "Drop lid",
      KwOpening.Shutters    => "Shutters",
      _                     => "Porthole lid",
      };
    }
    public static string Hover(KwLeafPlan plan, bool open, string note)
    {
      string verb = plan.Door
        ? (open ? "Close" : "Open") + " the " + Name(plan).ToLowerInvariant()
        : (open ? "Shut": "Open");
      string text = Name(plan) + "\n[<color=yellow><b>$KEY_Use</b></color>] " + verb;
      // The $KEY_Use token is left for Localize to fill; the note goes on its own line only when
      // it isn't empty.
      return Localization.instance.Localize(note.Length > 0 ? text + "\n" + note : text);
    }
  }
}
