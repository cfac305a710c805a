using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// Hides the renderers that draw the ship, and puts them back when the ship has redrawn or after a
/// moment.
public static class KwSeaHide
{
  // The renderers we turned off. Remembered rather than rescanned.
  static readonly List<Renderer> hidden = [];

  /// <summary>
  /// Only one ship is waited for at a time; a later Until replaces the earlier wait.
  /// </summary>
  static KwSeaShip waitFor;
  static int waitVersion;
  static float waitUntil;

  /// Turn these off for as long as <see cref="Show"/> or the ship redrawing says so.
  public static void Hide(IEnumerable<Renderer> renderers)
  {
    foreach (var r in renderers)
    {
      // Renderers already off are skipped so Show never turns on one this class did not turn off.
      if (r == null || r.forceRenderingOff) { continue; }
      r.forceRenderingOff = true;
      hidden.Add(r);
    }
  }

  /// Put the renderers back when this ship redraws, or failing that after a moment.
  public static void Until(KwSeaShip ship)
  {
    (waitFor, waitVersion, waitUntil) = (ship, ship.Version, Time.time + 3f);
  }

  /// Show the ship again once it has redrawn or the wait is over, if it is the one we were hiding for.
  public static void Tick(KwSeaShip ship)
  {
    // Ticks from other ships must not end this wait.
    if (waitFor != ship) { return; }
    // Either a new ship version or three seconds past Until brings the renderers back.
    if (ship.Version != waitVersion || Time.time > waitUntil) { Show(); }
  }

  /// Show the ship again.
  public static void Show()
  {
    // Renderers destroyed meanwhile compare equal to null and are skipped.
    waitFor = null;
    foreach (var r in hidden) { if (r != null) { r.forceRenderingOff = false; } }
    hidden.Clear();
  }
}
