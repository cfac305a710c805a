namespace Broadside;

using HarmonyLib;

/// <summary> Puts the ship's name above the helm's hover text. </summary>
[HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
public static class KwShipNameHover
{
  [HarmonyPostfix]
  private static void Postfix(ShipControlls __instance, ref string __result)
  {
    Ship ship = __instance.m_ship;
    // The name is wrapped in noparse so rich text tags in it show as plain text.
    if (ship != null && ship.TryGetComponent(out KwShipName name) && name.Name.Length > 0)
      __result = "<noparse>" + name.Name + "</noparse>\n" + __result;
  }
}
