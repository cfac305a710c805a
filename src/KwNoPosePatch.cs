/*
 * Cancels any ZSyncAnimation.SetBool call with a null or empty name; other calls run as usual.
 */
namespace Broadside
{
	using HarmonyLib;

	[HarmonyPatch(typeof(ZSyncAnimation), "SetBool", new[] { typeof(string), typeof(bool) })]
	public static class KwNoPosePatch
	{
		[HarmonyPrefix]
		private static bool Prefix(string name) => !string.IsNullOrEmpty(name);
	}
}
