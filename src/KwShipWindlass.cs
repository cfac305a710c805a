using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>A player's windlass, and the whole of what using one does: no item,
/// no skill, nothing to require, so the anchor is dropped and weighed by walking
/// up to it and using it.
///
/// The windlass is an interactable on the drum's own collider, so the ray meets
/// it and reports its hover.
///
/// Where the anchor has a usable lead, it also draws the cable and the anchor
/// hanging or on the seabed.</summary>
public sealed class KwShipWindlass : MonoBehaviour, Interactable, Hoverable
{
  private const float Tipped = 80f;  // Degrees the anchor is tipped when it lies on the seabed

  private KwShipAnchor anchor;
  private KwAnchorLead lead;
  private Transform model;
  private LineRenderer cable;
  private List<Vector3> weighed;
  private List<Vector3> dropped;

  /// <summary>Adds the windlass with its collider, and the anchor lead's cable
  /// and fairlead when there is one, all on the one holder.</summary>
  /// <remarks>No lead means the mesh's own anchor node is turned off.</remarks>
  public static void Make(Transform made, KwShipAnchor anchor, KwAnchorLead lead)
  {
    KwShipWindlass look = made.gameObject.AddComponent<KwShipWindlass>();
    look.anchor = anchor;

    BoxCollider collider = made.gameObject.AddComponent<BoxCollider>();
    collider.center = new Vector3(0f, 0.44f, 0f);
    collider.size = new Vector3(1.3f, 0.88f, 0.7f);
    KwHoverForward.OnColliders(made);

    Transform node = made.Find("anchor");
    // Without a lead there is no cable or anchor to draw, and LateUpdate bails out because lead
    // stays null.
    if (lead == null) { if (node != null) node.gameObject.SetActive(false); return; }

    (look.lead, look.model, look.cable) = (lead, node, KwAnchorLook.Cable(made));
    // An unusable lead still keeps lead, model and cable, so LateUpdate draws the straight cable;
    // weighed and dropped paths are only built here.
    if (!lead.Found) return;

    KwAnchorLook.Fairlead(made, lead);
    (look.weighed, look.dropped) = (lead.Cable(true), lead.Cable(false));
  }

  private void LateUpdate()
  {
    // A ship remade mid-frame can still have its windlass alive for a beat.
    if (anchor == null || lead == null || model == null || cable == null) return;

    if (lead.Found) Led(anchor.Down);
    else Unled(anchor.Down);
  }

  /// <summary>The anchor's lead: weighed, the anchor hangs and the cable follows
  /// the lead's weighed path; dropped, the anchor lies on the seabed and the
  /// cable runs along the dropped path to it.</summary>
  private void Led(bool down)
  {
    // Weighed, the anchor is hung before the cable is set, so the cable's end meets it.
    if (!down) { KwAnchorLook.Hang(model, lead); KwAnchorLook.Set(cable, this.transform, weighed); return; }

    // Placed first, because the dropped cable ends at the model's new position.
    Floor();
    KwAnchorLook.Set(cable, this.transform, dropped, model.position);
  }

  /// <summary>No usable lead, so a straight cable: hidden with the anchor stowed,
  /// or from the drum's top through the hawse down to the anchor on the seabed.</summary>
  private void Unled(bool down)
  {
    cable.enabled = down;
    if (!down) { KwAnchorLook.Stow(model); return; }

    Floor();
    cable.positionCount = 3;
    cable.SetPosition(0, this.transform.TransformPoint(KwMesh.ToUnity(KwAnchorRoute.DrumTop)));
    cable.SetPosition(1, anchor.transform.TransformPoint(anchor.Hawse));
    cable.SetPosition(2, model.position);
  }

  /// <summary>The anchor on the seabed, what either kind of cable ends at.</summary>
  private void Floor()
  {
    // Raised 0.1 m so the tipped anchor sits on the seabed rather than in it.
    model.SetPositionAndRotation(anchor.At + Vector3.up * 0.1f,
      Quaternion.Euler(0f, anchor.transform.eulerAngles.y, Tipped));
  }

  public bool Interact(Humanoid user, bool hold, bool alt)
  {
    // A held use is ignored so holding the key does not toggle the anchor repeatedly.
    if (hold || anchor == null) return false;

    // Read before Ask, so the message describes the change asked for, not the state after it.
    bool down = anchor.Down;
    anchor.Ask();
    user.Message(MessageHud.MessageType.Center, down ? "You weigh the anchor" : "You let go the anchor");
    return true;
  }

  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

  public string GetHoverName() => "Anchor windlass";

  public string GetHoverText()
  {
    // Raised is true when the anchor is down; the hover text uses it for "at anchor".
    bool raised = anchor != null && anchor.Down;

    string why = lead != null && !lead.Found ? $"\nIts anchor is kept on the deck: {lead.Why}" : "";
    return Localization.instance.Localize("Anchor windlass" + (raised ? " (at anchor)" : "")
      + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (raised ? "Weigh anchor" : "Drop anchor") + why);
  }

  public float GetHoverOffset() => 0f;
}
