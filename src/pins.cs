using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>Map pins for ships: every few seconds the local player asks
/// where the ships are, and the answer places, moves and drops the pins.</summary>
public sealed class KwShipPins : MonoBehaviour {
  const float Every = 5;
  const float Moved = 0.25f; // m a pin must drift before it is moved
  static KwShipPins live;

  readonly Dictionary<ZDOID, Minimap.PinData> pins = new();
  /// <summary>
  /// The first ask goes out about 2 s in, then one every 5 s.
  /// </summary>
  float next = 2;

  public static void Install(ZNet net) {
    var rpc = ZRoutedRpc.instance;
    KwShipFinder.Register(rpc);
    rpc.Register<ZPackage>("KW_ShipsAre", (_, package) =>
      PatchGuard.Guard.Run("Broadside ship pins", () => live?.Take(package)));
    var holder = new GameObject("KW_ship_pins");
    holder.transform.SetParent(net.transform, false);
    live = holder.AddComponent<KwShipPins>();
  }

  void Update() {
    if (Time.time < next) return;
    next = Time.time + Every;
    var player = Player.m_localPlayer;
    if (player != null && Minimap.instance != null && ZRoutedRpc.instance != null)
      ZRoutedRpc.instance.InvokeRoutedRPC("KW_ShipWhere", player.GetPlayerID());
  }

  void Take(ZPackage package) {
    var map = Minimap.instance;
    if (map == null) return;
    var seen = new HashSet<ZDOID>();
    // Each entry is read in the order id, position, name, after a leading count.
    for (int count = package.ReadInt(), n = 0; n < count; n++) {
      var id = package.ReadZDOID();
      var at = package.ReadVector3();
      string name = package.ReadString();
      seen.Add(id);
      Place(map, id, at, name);
    }
    Drop(map, seen);
  }

  void Place(Minimap map, ZDOID id, Vector3 at, string name) {
    // If the map dropped a pin on its own, a fresh one is added instead of moving the lost one.
    if (pins.TryGetValue(id, out var pin) && map.m_pins.Contains(pin)) {
      // Compares squared distances, so the pin only moves after drifting more than 0.25 m; a new
      // name is taken at once.
      if ((pin.m_pos - at).sqrMagnitude > Moved * Moved || pin.m_name != name) {
        pin.m_pos = at;
        pin.m_name = name;
        map.m_pinUpdateRequired = true;
      }
      return;
    }
    pin = map.AddPin(at, Minimap.PinType.Player, name, false, false, 0L, default);
    var icon = Icon(map);
    if (icon != null) pin.m_icon = icon;
    pins[id] = pin;
  }

  void Drop(Minimap map, HashSet<ZDOID> seen) {
    var gone = new List<ZDOID>();
    foreach (var pair in pins) {
      if (seen.Contains(pair.Key)) continue;
      gone.Add(pair.Key);
      if (map.m_pins.Contains(pair.Value)) map.RemovePin(pair.Value);
    }
    // Entries are removed after the loop, because the dictionary cannot change while it is
    // enumerated.
    gone.ForEach(id => pins.Remove(id));
  }

  // The large ship marker's own sprite, so the pins look like ships.
  static Sprite Icon(Minimap map) {
    var image = map.m_largeShipMarker != null
      ? map.m_largeShipMarker.GetComponentInChildren<UnityEngine.UI.Image>(true) : null;
    return image != null ? image.sprite : null;
  }
}

[HarmonyPatch(typeof(ZNet), "Awake")]
public static class KwShipPinsWake {
  [HarmonyPostfix]
  static void Postfix(ZNet __instance) {
    try {
      KwShipPins.Install(__instance);
    } catch (System.Exception e) {
      Log.Error($"Broadside ship pins could not be made: {e}");
    }
  }
}
