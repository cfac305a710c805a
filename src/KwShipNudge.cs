namespace Broadside;

using PatchGuard;
using UnityEngine;

/// <summary> Nudges a grounded ship off: the one steering it presses H, and the
/// ship's owner lifts it, pushes it towards the lowest ground nearby, stops its
/// spin and turns it halfway back upright. </summary>
public sealed class KwShipNudge : MonoBehaviour
{
  private const string Rpc = "KwShipNudge";
  private const float Every = 1.5f;
  private const float Lift = 3.5f;
  private const float Push = 4.5f;
  private const float Look = 8f;
  private const float Upright = 0.5f;

  private ZNetView view;
  private Ship ship;
  private float last = -99f;

  private void Awake()
  {
    view = GetComponent<ZNetView>();
    ship = GetComponent<Ship>();
    // Without a ZDO the view cannot take RPCs, so such a ship is never nudged.
    if (view != null && view.GetZDO() != null)
      view.Register(Rpc, (long _) => Guard.Run("Broadside ship nudge", Nudge));
  }

  private void Update()
  {
    Player player = Player.m_localPlayer;
    if (player == null || ship == null || view == null || player.GetControlledShip() != ship) return;
    // At most one nudge every 1.5 seconds from this peer, and none while typing or in menus.
    if (!Hotkeys.Hotkey.Pressed(KeyCode.H) || !player.TakeInput()
      || Time.time - last < Every) return;
    last = Time.time;
    // Sent to everyone; only the owner, who runs the body's physics, acts on it.
    view.InvokeRPC(Rpc);
    player.Message(MessageHud.MessageType.Center, "You push the ship off");
  }

  private void Nudge()
  {
    if (view == null || !view.IsOwner() || ship == null || ship.m_body == null) return;
    Rigidbody body = ship.m_body;
    // Up, and towards the lowest ground nearby.
    body.AddForce(Vector3.up * Lift + Deepest(transform.position) * Push, ForceMode.VelocityChange);
    body.angularVelocity = Vector3.zero;
    // Turned halfway back upright, keeping its heading.
    Vector3 flat = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
    // A ship pointing almost straight up or down has no flat heading, so it is left as it is.
    if (flat.sqrMagnitude > 0.01f)
      body.MoveRotation(Quaternion.Slerp(body.rotation,
        Quaternion.LookRotation(flat.normalized), Upright));
  }

  /// <summary> Of eight horizontal directions, the one whose ground a few metres
  /// out lies lowest. </summary>
  private static Vector3 Deepest(Vector3 at)
  {
    Vector3 best = Vector3.zero;
    // Ties keep the earlier direction; with no ZoneSystem all heights are 0, so forward is chosen.
    float deep = float.MaxValue;
    for (int i = 0; i < 8; i++)
    {
      Vector3 step = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
      // Samples 8 metres out, at 45-degree steps.
      float bed = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at + step * Look) : 0f;
      if (bed < deep) { deep = bed; best = step; }
    }
    return best;
  }
}
