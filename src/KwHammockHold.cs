using UnityEngine;

namespace Broadside;

/* Brings a hammock down when what holds one of its hooks is gone.
 *
 * A post holds itself, so only hooks are checked. Judged only by the owner, only once the hammock has settled for a while, and only after two misses in a row. */
public sealed class KwHammockHold
{
  /// <summary>
  /// Settle is in seconds. The reach is wider aboard, where the deck has drifted from its settled
  /// pose.
  /// </summary>
  private const float Settle = 10f, Reach = 0.06f, ReachAboard = 0.12f;
  private const int Strikes = 2;
  /// <summary>
  /// NaN until the first tick.
  /// </summary>
  private float since = float.NaN;
  private bool wasAboard;
  private int strikes;

  public void Tick(KwHammock hammock, ZDO zdo)
  {
    KwShipRiders ship = hammock.Rider != null ? hammock.Rider.On : null;
    bool aboard = ship != null;
    // Moving on or off a ship restarts the wait and clears the strikes.
    if (float.IsNaN(since) || aboard != wasAboard) (since, wasAboard, strikes) = (Time.time, aboard, 0);
    // Any tick that cannot be judged clears the strikes, so the two misses must come on
    // consecutive judged ticks.
    if (!hammock.Spec.Hooks || !zdo.IsOwner() || Time.time - since < Settle || !Ready(hammock, ship)) {
      strikes = 0;
      return;
    }

    strikes = Held(hammock, ship) ? 0 : strikes + 1;
    if (strikes >= Strikes) Fall(hammock, zdo);
  }

  // Waiting for the ship to be built and for the area around the hammock to be loaded.
  private static bool Ready(KwHammock hammock, KwShipRiders ship)
  {
    // It rides something whose ship is not there yet.
    if (hammock.Rider != null && ship == null) return false;
    KwShipBody body = ship != null ? ship.GetComponent<KwShipBody>() : null;
    // On land there is no body, so only the loaded area matters.
    if (body == null || body.Built) return ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(hammock.transform.position);
    return false;
  }

  // Every hook still touching something that is not the hammock itself.
  private static bool Held(KwHammock hammock, KwShipRiders ship)
  {
    KwHammockSpec spec = hammock.Spec;
    return Fixed(hammock.transform, spec.A, ship) && Fixed(hammock.transform, spec.B, ship);
  }

  // Anything solid within reach of the hook that is not part of the hammock; the reach is wider aboard a ship.
  private static bool Fixed(Transform hammock, KwHammockMount end, KwShipRiders ship)
  {
    if (end.Post) return true;
    int count = Physics.OverlapSphereNonAlloc(Where(hammock, end, ship), ship != null ? ReachAboard : Reach, touching, KwHammockAim.Solid, QueryTriggerInteraction.Ignore);
    for (int i = 0; i < count; i++)
      if (touching[i] != null && !touching[i].transform.IsChildOf(hammock)) return true;
    return false;
  }

  private static readonly Collider[] touching = new Collider[16];

  // The hook as it stands, carried back to where the deck's pieces were settled.
  private static Vector3 Where(Transform hammock, KwHammockMount end, KwShipRiders ship)
  {
    Vector3 seen = hammock.TransformPoint(KwMesh.ToUnity(end.Base));
    if (ship == null) return seen;

    (Vector3 pos, Quaternion rot) = ship.Pose;
    // This is the reverse of Drawn: it maps the present back to the pose at which the deck's
    // colliders were laid out.
    return KwShipRiderPose.Carry(ship.transform.position, ship.transform.rotation, pos, rot, seen);
  }

  // Through the game's own damage, so it breaks with its material's effects; destroyed outright when it has no WearNTear.
  private static void Fall(KwHammock hammock, ZDO zdo)
  {
    Log.Info("Broadside: a hammock came down; what held one of its hooks is gone.");
    WearNTear wear = hammock.GetComponent<WearNTear>();
    if (wear == null) {
      ZNetScene.instance.Destroy(hammock.gameObject);
      return;
    }

    float remaining = zdo.GetFloat(ZDOVars.s_health, wear.m_health);
    // Always at least 1 more than the health left. Example: with 0.3 left the damage is 2, and
    // with 100 left it is 101.
    wear.ApplyDamage(Mathf.Max(remaining, 1f) + 1f, null);
  }
}
