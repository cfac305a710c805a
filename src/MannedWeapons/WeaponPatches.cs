using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MannedWeapons
{
    /// <summary>
    /// The hooks the classes alone cannot reach: the buttons the player's controls hand
    /// in, the feet and the view while someone holds a weapon, and the body's turning.
    /// </summary>
    internal static class WeaponPatches
    {
        /// <summary>True once the hooks are in.</summary>
        public static bool Installed { get; private set; }

        public static IReadOnlyList<string> Install(Harmony harmony)
        {
            List<string> missing = GameTargets.Missing();
            if (Installed || missing.Count > 0) return missing;
            Installed = true;

            Patch(harmony, typeof(Player), "SetControls", prefix: nameof(Buttons), postfix: nameof(Steer));
            Patch(harmony, typeof(Player), "SetMouseLook", postfix: nameof(Look));
            Patch(harmony, typeof(Character), "UpdateRotation", prefix: nameof(Facing));
            return missing;
        }

        private static void Patch(Harmony harmony, System.Type type, string method, string prefix = null, string postfix = null) =>
            harmony.Patch(AccessTools.Method(type, method),
                prefix: prefix != null ? new HarmonyMethod(typeof(WeaponPatches), prefix) : null,
                postfix: postfix != null ? new HarmonyMethod(typeof(WeaponPatches), postfix) : null);

        /// <summary>Hands the attack buttons to the held weapon and keeps every attack and block button from the body.</summary>
        private static void Buttons(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
            ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
        {
            // Only players holding a manned weapon are touched; anyone else keeps their input.
            if (__instance.GetDoodadController() is not MannedWeapon weapon) return;

            bool fire = attack, load = attackHold, recall = secondaryAttack, restack = secondaryAttackHold;
            // Exceptions in the weapon's handler are kept inside Safe.Run under the trigger
            // context, so input still gets cleared below.
            if (fire || load || recall || restack)
                Safe.Run(weapon.Design.TriggerContext,
                    (w, p, pressed) => w.Buttons(p, pressed.Item1, pressed.Item2, pressed.Item3, pressed.Item4),
                    weapon, __instance, (fire, load, recall, restack));

            // These are always cleared while holding, even with nothing pressed, so the body never
            // swings or blocks.
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            block = false;
            blockHold = false;
        }

        /// <summary>Lets the held weapon steer the player's feet.</summary>
        private static void Steer(Player __instance)
        {
            if (__instance.GetDoodadController() is MannedWeapon weapon)
                Safe.Run(weapon.Design.SteerContext, (w, p) => w.Feet.Steer(w, p), weapon, __instance);
        }

        /// <summary>Applies the view's own limit after the mouse look.</summary>
        private static void Look(Player __instance) => ViewLimit.Apply(__instance);

        /// <summary>The body steers its own facing while a weapon is held.</summary>
        private static bool Facing(Character __instance, float dt, ref float __result)
        {
            if (__instance is not Player player || player.GetDoodadController() is not MannedWeapon weapon) return true;
            // The weapon supplies the turning result, and the game's own rotation is skipped.
            __result = weapon.Feet.Face(weapon, player, dt);
            return false;
        }
    }
}
