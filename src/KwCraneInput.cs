using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// <summary>The local player's hoist, run and pick/drop presses while he sits on the deck crane; his action buttons are eaten so he does not attack, block, jump, crouch or dodge while operating.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    public static class KwCraneInput
    {
        static bool pick;
        static bool drop;

        /// <summary>+1 raise, -1 lower, 0 still (Jump / Crouch while mounted).</summary>
        public static float Hoist { get; private set; }
        public static bool Run { get; private set; }

        [HarmonyPrefix]
        static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool dodge)
        {
            // Hoist and run are zeroed off the crane so nothing stale remains. Pick and drop wait
            // for Clear.
            if (__instance != Player.m_localPlayer || !(__instance.GetDoodadController() is KwCrane))
            {
                Hoist = 0f;
                Run = false;
                return;
            }
            // Accumulated with |=, so a press survives until Operate takes it, even across several
            // SetControls calls.
            pick |= attack;
            drop |= block;
            // No hoist or run while the player takes no input or the radial menu is open.
            bool live = __instance.TakeInput() && !Hud.InRadial();
            bool up = live && (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"));
            bool down = live && (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"));
            // Both held gives 0.
            Hoist = (up ? 1f : 0f) - (down ? 1f : 0f);
            Run = live && (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"));
            // Eaten only after being read, so the crane still sees them.
            attack = attackHold = block = blockHold = jump = crouch = dodge = false;
        }

        public static bool TakePick() => Take(ref pick);
        public static bool TakeDrop() => Take(ref drop);

        public static void Clear()
        {
            pick = false;
            drop = false;
            Hoist = 0f;
            Run = false;
        }

        /// <summary>
        /// Read-and-clear: each press acts once.
        /// </summary>
        static bool Take(ref bool pressed)
        {
            bool was = pressed;
            pressed = false;
            return was;
        }
    }
}
