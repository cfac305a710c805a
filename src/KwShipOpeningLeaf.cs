namespace Broadside;

using System.Collections.Generic;
using UnityEngine;

/// <summary> One leaf of a ship's opening: it swings towards the state its
/// number has and asks for a toggle when used. </summary>
public sealed class KwShipOpeningLeaf : MonoBehaviour, Interactable, Hoverable
{
  private KwShipOpenings openings;
  private KwLeafPlan plan;
  private string note = "";
  private int number;
  private Quaternion shut;
  private float stage;
  private float aim;

  public static void Hang(Transform part, KwLeafPlan leaf, KwShipOpenings openings,
    int number, string note, KwBiomeTier tier)
  {
    GameObject leafPart = KwLeafSwing.Make(part, leaf, "leaf" + number, tier);
    KwShipOpeningLeaf o = leafPart.AddComponent<KwShipOpeningLeaf>();
    o.openings = openings;
    o.plan = leaf;
    o.number = number;
    o.note = note;
    o.shut = leafPart.transform.localRotation;
    // Starts posed at the current state, so a leaf made on an open opening does not swing when it
    // loads.
    o.stage = o.aim = openings.State(number);
    KwLeafSwing.Pose(leafPart.transform, o.shut, leaf, o.stage);
  }

  public int Number => number;

  /// <summary> Takes the number the map gives its old one, if any. </summary>
  public void Renumber(Dictionary<int, int> map)
  {
    if (map.TryGetValue(number, out int now))
    {
      number = now;
      name = "leaf" + now;
    }
  }

  private void Update()
  {
    if (openings == null || plan == null) return;
    float to = openings.State(number);
    // A sound once when the state changes, not every frame of the swing.
    if (to != aim)
      KwLeafSwing.Sound(transform, plan, (aim = to) != 0f);
    if (Mathf.Approximately(stage, to)) return;
    // Swings at 2 units of stage per second, so a full swing from 0 to 1 takes half a second.
    stage = Mathf.MoveTowards(stage, to, 2f * Time.deltaTime);
    KwLeafSwing.Pose(transform, shut, plan, stage);
  }

  public bool Interact(Humanoid user, bool hold, bool alt)
  {
    if (hold || openings == null || plan == null) return false;
    // Passes the side the user stands on, so the leaf can open away from them.
    openings.Ask(number, KwLeafSwing.Way(transform, shut, plan, user.transform.position));
    return true;
  }

  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

  public string GetHoverText() => plan != null && openings != null
    ? KwLeafSwing.Hover(plan, openings.State(number) != 0, note) : "";

  public string GetHoverName() => plan != null ? KwLeafSwing.Name(plan) : "";

  public float GetHoverOffset() => 0f;
}
