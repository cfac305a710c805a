using HarmonyLib;
using UnityEngine;
using PatchGuard;

namespace Broadside {

  /// Owns the ship command panel. While on a Broadside hull, ShipConfig's
  /// panel is hidden too, if loaded, so the ship uses one readable command deck.
  public sealed class KwShipPanelHud : MonoBehaviour {

    const float RefreshSeconds = 0.25f;

    readonly KwSpeedometer speedometer = new KwSpeedometer();
    readonly KwShipConfigPanel shipConfig = new KwShipConfigPanel();

    KwShipPanelView view;
    float nextRefresh;
    float nextLook;
    bool showing;
    Ship ship;
    KwShipBody body;
    KwSeaShip sea;
    WearNTear wear;

    void LateUpdate() {
      try {
        Tick();
      } catch (System.Exception any) {
        PatchGuard.Guard.Report(any, "Broadside ship panel");
        enabled = false;
        view?.SetVisible(false);
        shipConfig.Restore();
      }
    }

    /// <summary>
    /// Leaving the component disabled must not leave ShipConfig's panel hidden.
    /// </summary>
    void OnDisable() => shipConfig.Restore();

    void Tick() {
      Look(Ship.GetLocalShip());

      var root = Hud.instance != null && Hud.instance.m_rootObject != null
        ? Hud.instance.m_rootObject.transform : null;
      // Hide ShipConfig's panel only while on a Broadside hull and the HUD root exists.
      if (body != null && root != null) shipConfig.Hide(root);
      else shipConfig.Restore();

      bool show = sea != null && ship != null && Shown();
      // The view is built lazily, on the first frame it must show.
      if (show && view == null && root != null) view = KwShipPanelView.Create(root);
      if (view == null) return;

      // Act only on changes, so visibility is not set every frame.
      if (show != showing) Showing(show);

      if (show) Draw(view, ship, sea);
    }

    /// The built ship behind the hull the character sits on; a body the
    /// local client does not hold yet is retried after a moment.
    void Look(Ship current) {
      if (current != ship) {
        ship = current;
        body = current != null ? current.GetComponent<KwShipBody>() : null;
        wear = body != null ? current.GetComponent<WearNTear>() : null;
        // A new ship clears the cached parts and timer, so its KwSeaShip is looked up at once.
        sea = null;
        nextLook = 0f;
      }
      if (body == null || sea != null || Time.unscaledTime < nextLook) return;
      // Until KwSeaShip appears, retry every half second of unscaled time.
      nextLook = Time.unscaledTime + 0.5f;
      sea = body.GetComponent<KwSeaShip>();
    }

    static bool Shown() {
      var player = Player.m_localPlayer;
      return player != null && !player.IsDead() && !Minimap.IsOpen();
    }

    void Showing(bool show) {
      showing = show;
      view.SetVisible(show);
      if (show) return;                       // hidden: asleep until the next boarding
      speedometer.Reset();                    // a speed is per boarding too
      view.Hover.Reset();
      // Zero, so the next boarding draws on its first frame.
      nextRefresh = 0f;
    }

    void Draw(KwShipPanelView panel, Ship current, KwSeaShip built) {
      bool interactive = ZCursor.LockState != CursorLockMode.Locked && ZCursor.IsVisible;
      panel.Interactive(interactive);
      panel.Hover.Update(interactive);

      // Hover runs every frame, but values refresh at most four times a second.
      if (Time.unscaledTime < nextRefresh) return;
      nextRefresh = Time.unscaledTime + RefreshSeconds;

      speedometer.Sample(current);
      KwShipPanelLines.Refresh(panel, current, built, wear, speedometer.Speed);
      panel.Place();
    }
  }

  /// The panel exists with the HUD itself, so the local player's ship is
  /// usually visible on the first frame it holds the helm, without waiting
  /// for a slow periodic attach.
  [HarmonyPatch(typeof(Hud), "Awake")]
  public static class KwShipPanelHudPatch {
    [HarmonyPostfix]
    static void Postfix(Hud __instance) {
      Guard.Run("Broadside ship panel setup",
        hud => hud.gameObject.AddComponent<KwShipPanelHud>(), __instance);
    }
  }
}
