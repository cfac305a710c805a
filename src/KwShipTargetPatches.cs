/*
 * Sends two stock static-target queries, the closest point and AI line of sight, to a KwShipTarget
 * when one belongs to the target, running each through PatchGuard under its own label.
 */
namespace Broadside
{
	using HarmonyLib;
	using UnityEngine;

	[HarmonyPatch]
	public static class KwShipTargetPatches
	{
		[HarmonyPatch(typeof(StaticTarget), "FindClosestPoint")]
		[HarmonyPrefix]
		private static bool Closest(StaticTarget __instance, Vector3 point, ref Vector3 __result)
		{
			// Returning true lets stock FindClosestPoint run for any other target, while false
			// skips it and keeps the guarded result.
			if (!KwShipTarget.Of(__instance, out KwShipTarget own)) return true;
			__result = PatchGuard.Guard.Run("Broadside ship target", (KwShipTarget s, Vector3 p) => s.Closest(p), own, point);
			return false;
		}

		[HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new[] { typeof(StaticTarget) })]
		[HarmonyPrefix]
		private static bool Seen(BaseAI __instance, StaticTarget target, ref bool __result)
		{
			// A null target goes straight to stock CanSeeTarget before any ship-target lookup.
			if (target == null || !KwShipTarget.Of(target, out KwShipTarget own)) return true;
			__result = PatchGuard.Guard.Run("Broadside ship sight", (KwShipTarget s, BaseAI ai) => s.Seen(ai), own, __instance);
			return false;
		}
	}
}
