using UnityEngine;

namespace Broadside;

/// <summary>A player's helm: the spoked wheel on its stand, an interactable in
/// its own right so it can be pointed at and taken on its own. Once a helm is
/// linked to it, it turns with the ship's rudder and passes use and hover on to
/// that helm.</summary>
public sealed class KwShipWheel : MonoBehaviour, Interactable, Hoverable
{
  private const string StandName = "stand";
  private const float Near = 0.6f;  // how close a wheel must be to a rudder gear's wheel point to be taken for it

  private Ship ship;
  private Transform wheel;
  private Transform stand;
  private float shown = float.NaN;
  private ShipControlls helm;

  /// <summary>Spawns the spoked wheel on its stand, collider and proxy together.</summary>
  /// <param name="holder">The ship's part holder</param>
  /// <param name="piece">The piece the editor placed</param>
  public static void Add(Transform holder, KwBpPiece piece)
  {
    Transform model = KwShipParts.Copy(holder, piece, "wheel");
    KwShipWheel marker = model.gameObject.AddComponent<KwShipWheel>();
    marker.wheel = model.Find("wheel");

    // Inside the model so the stand moves with it.
    GameObject standObject = new(StandName) { layer = model.gameObject.layer };
    marker.stand = standObject.transform;
    marker.stand.SetParent(model, false);
    marker.stand.localPosition = KwMesh.ToUnity(KwWheel.Stand);

    BoxCollider collider = model.gameObject.AddComponent<BoxCollider>();
    // Half the box's 1.36 m height, so the collider stands on the model's origin.
    collider.center = new Vector3(0f, 0.68f, 0f);
    collider.size = new Vector3(0.56f, 1.36f, 0.62f);
    KwHoverForward.OnColliders(model);
  }

  /// <summary>Moves the helm to the wheel linked to the blade's rudder gear, if
  /// the ship has one near enough.</summary>
  /// <returns>False when no wheel takes the helm, so the controls stand where they are</returns>
  public static bool TakesHelm(Transform ship, ShipControlls helm, Transform controls,
    GameObject blade)
  {
    KwRudderGearLook gear = blade != null && blade.transform.parent != null
      ? blade.transform.parent.GetComponent<KwRudderGearLook>() : null;

    // A gear linked to no wheel has no wheel to find.
    KwShipWheel marker = gear != null && gear.Gear.Linked
      ? Nearest(ship, gear.transform.TransformPoint(KwMesh.ToUnity(gear.Gear.Wheel))) : null;
    // A wheel spawned without its wheel or stand child cannot hold the helm.
    if (marker == null || marker.wheel == null || marker.stand == null) return false;

    controls.position = marker.wheel.position;
    // The player is attached at the stand, while the controls sit at the wheel's hub.
    helm.m_attachPoint.SetPositionAndRotation(marker.stand.position, marker.stand.rotation);

    // No seat animation, and the player steps off just above the stand.
    helm.m_attachAnimation = "";
    helm.m_detachOffset = new Vector3(0f, 0.2f, 0f);

    // Linking here makes hover and use on the wheel pass through to this helm.
    marker.helm = helm;
    KwHelmsman.OnShip(helm, new KwWheelGrip(marker.wheel, marker.stand));
    return true;
  }

  private static KwShipWheel Nearest(Transform ship, Vector3 point)
  {
    foreach (KwShipWheel wheel in ship.GetComponentsInChildren<KwShipWheel>(true))
      if ((wheel.transform.position - point).sqrMagnitude < Near * Near) return wheel;
    return null;
  }

  private void Start() => ship = GetComponentInParent<Ship>();

  private void Update()
  {
    if (ship == null || wheel == null) return;
    float value = ship.GetRudderValue();
    // Shown starts as NaN, which never equals a value, so the first frame always sets the
    // rotation.
    if (value == shown) return;

    shown = value;
    // A full rudder value of 1 turns the wheel 280 degrees, and the sign is flipped so the wheel
    // turns the way the rudder does.
    wheel.localRotation = Quaternion.Euler(0f, 0f, -value * 280f);
  }

  public string GetHoverName() => helm != null ? helm.GetHoverName() : "Captain's wheel";

  public string GetHoverText()
  {
    if (helm != null) return helm.GetHoverText();

    string opposed = KwRudderGearLook.Words(transform.position);
    return Localization.instance.Localize("Captain's wheel"
      + (opposed.Length > 0 ? opposed
        : "\n<color=#888888>No rudder on this ship for it to steer</color>"));
  }

  public float GetHoverOffset() => 0f;

  public bool Interact(Humanoid user, bool hold, bool alt)
    => helm != null && helm.Interact(user, hold, alt);

  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
