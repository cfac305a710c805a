using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  // Dresses a bowsprit piece with its jibs and raises them with the foremast. The
  // piece's saved spec says how many jibs it carries; the stay comes from the mast
  // found on the dock nearby.
  public sealed class KwJibRig : MonoBehaviour {
    // How often, in seconds, the stay is looked for again.
    private const float Every = 2.0f;

    // How fast the jibs follow the mast's stage, per second.
    private const float PerSecond = 0.7f;

    private KwBowsprit spec;
    private KwSailRig foremast;
    private string key = "";

    // The mast's stage last followed, 0..1. -1 until the first one is in, so the
    // first frame always lays them.
    private float stage = -1f;
    private float checkAt;
    private List<KwJib> jibs = new List<KwJib>();
    private bool broken;   // a pass that threw is retired this session, so one refusal
                           // cannot spend a frame's time on every frame

    private void Start() {
      ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
      // No ZDO, no drawn ship body, an unreadable spec or zero jibs turns the component off for
      // good.
      if (zdo == null || !KwShipBody.Drawn || !KwBowsprit.TryParse(zdo.GetString("kw_span", ""), out spec) ||
          spec.Jibs == 0) {
        enabled = false;
        return;
      }
      // The first look waits a second, giving the dock and mast time to load.
      checkAt = Time.time + 1f;
    }

    private void Update() {
      if (broken) return;

      // Set before the run and cleared after; a throw skips the clear, so this rig stays retired.
      broken = true;
      PatchGuard.Guard.Run<KwJibRig>("Broadside jibs", r => { r.Check(); r.Follow(); }, this);
      broken = false;
    }

    // Finds the stay on the dock and mounts the jibs (or clears them) only when the
    // mast or its stay changes.
    private void Check() {
      if (Time.time < checkAt) return;
      checkAt = Time.time + Every;

      KwJibStay stay = KwJibStay.OnDock(transform.position, transform.rotation, out KwSailRig mast);
      // Keyed by mast instance and stay, so a moved or replaced mast redresses.
      string now = stay != null && mast != null ? mast.GetInstanceID() + "|" + stay.Key : "";
      if (now == key) return;

      key = now;
      foremast = mast;
      // A fresh dress snaps to the mast's stage on the next Follow.
      stage = -1f;

      if (stay != null) jibs = KwJibDress.Dress(transform, spec, stay);
      else { KwJibDress.Clear(transform); jibs.Clear(); }
    }

    // Moves the jibs toward the mast's stage.
    private void Follow() {
      if (jibs.Count == 0) return;

      // Fully set when there is no mast to follow.
      float f = foremast != null ? foremast.Drive : 1f;
      // Nothing is reposed while the stage already matches, sparing the rope and mesh rebuild.
      if (stage >= 0 && Mathf.Approximately(stage, f)) return;

      stage = stage < 0 ? f : Mathf.MoveTowards(stage, f, PerSecond * Time.deltaTime);
      // Smoothed so the jibs ease in and out at both ends of the travel.
      foreach (KwJib jib in jibs) KwJibDress.Pose(jib, Mathf.SmoothStep(0f, 1f, stage));
    }
  }
}
