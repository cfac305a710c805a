using HarmonyLib;

namespace Broadside;

/* What the game writes about a bed, made to read as a hammock when the bed is one.
 *
 * The name is replaced outright; in the hover text the unclaimed line and the owner's bed name are swapped for hammock wording. */
[HarmonyPatch]
public static class KwHammockHover
{
  [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverName))]
  [HarmonyPostfix]
  static void Name(Bed __instance, ref string __result)
  {
    // Only beds that carry KwHammock are renamed.
    if (__instance.TryGetComponent(out KwHammock _)) __result = "Hammock";
  }

  [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
  [HarmonyPostfix]
  static void Text(Bed __instance, ref string __result)
  {
    if (__result == null || Localization.instance == null || !__instance.TryGetComponent(out KwHammock _)) return;

    Localization loc = Localization.instance;
    // Matched against the localized text the game produced, so both replacements follow the
    // current language.
    __result = __result
      .Replace(loc.Localize("$piece_bed_unclaimed"), "Unclaimed hammock")
      .Replace("'s " + loc.Localize("$piece_bed"), "'s Hammock");
  }
}
