/*
 * Applies Harmony patches that block opening, stacking, taking all from, and removing a crate
 * while it is on a crane or its break is pending. The Interact prefix first lets cart storing take
 * the interaction, then swallows it for hooked crates or unload requests. Each of the three
 * request RPC prefixes replies false and skips the original.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    public static class KwCratePatches
    {
        public static bool Hooked(Container container)
        {
            var crate = container.GetComponent<KwCrate>();
            // A crate counts as hooked when its crane state is not none or when a break is
            // pending.
            return crate != null && (!crate.Crane.IsNone() || KwCrateBreak.Pending(crate));
        }

        // Пока крейт на кране или разбивается, на запрос отвечают отказом,
        // не выполняя исходный обработчик.
        internal static bool Refuse(Container container, long uid, string response)
        {
            // When the guarded check gives false, the original handler runs.
            if (!PatchGuard.Guard.Run("Broadside crate refuse", () => Hooked(container))) { return true; }
            // The requester is sent the matching response RPC with false.
            container.m_nview.InvokeRPC(uid, response, new object[] { false });
            return false;
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        private static class Open
        {
            [HarmonyPrefix]
            private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                // When cart storing handles the interaction, its result is reported and the
                // original is skipped.
                if (KwCartStore.Forward(__instance, character, hold, alt, out bool stored))
                {
                    __result = stored;
                    return false;
                }
                if (!PatchGuard.Guard.Run("Broadside crate open",
                    () => Hooked(__instance) || KwCartUnload.Asked(__instance, character, hold, alt)))
                {
                    return true;
                }
                // Crane.IsNone being true here means the crate is hooked only because a break is
                // pending, which is why it shows the falling message.
                if (Hooked(__instance))
                {
                    character.Message(MessageHud.MessageType.Center,
                        __instance.GetComponent<KwCrate>().Crane.IsNone()
                            ? "The crate is falling" : "The crate hangs from a crane");
                }
                // Returning true while skipping the original reports the interaction as handled.
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        private static class RequestOpen
        {
            [HarmonyPrefix]
            private static bool Prefix(Container __instance, long uid)
            {
                return Refuse(__instance, uid, "RPC_OpenResponse");
            }
        }

        [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
        private static class RequestStack
        {
            [HarmonyPrefix]
            private static bool Prefix(Container __instance, long uid)
            {
                return Refuse(__instance, uid, "RPC_StackResponse");
            }
        }

        [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
        private static class RequestTakeAll
        {
            [HarmonyPrefix]
            private static bool Prefix(Container __instance, long uid)
            {
                return Refuse(__instance, uid, "RPC_TakeAllResponse");
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
        private static class Remove
        {
            [HarmonyPostfix]
            private static void Postfix(Piece __instance, ref bool __result)
            {
                // The postfix only turns an allowed removal into a refusal and never allows one
                // the game refused.
                if (__result)
                {
                    var crate = __instance.GetComponent<KwCrate>();
                    if (crate != null && (!crate.Crane.IsNone() || KwCrateBreak.Pending(crate))) { __result = false; }
                }
            }
        }
    }
}
