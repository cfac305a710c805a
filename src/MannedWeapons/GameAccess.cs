/*
 * Exposes private Character, Player and Humanoid members to the weapon code through delegates and
 * field references that Harmony binds once by name. The look and move accessors return references,
 * so callers can overwrite the player's yaw, pitch, look direction and move direction directly.
 * The method wrappers call the game's own eye rotation, hand item display and input check.
 */
using HarmonyLib;
using System;
using UnityEngine;
namespace MannedWeapons
{
    internal static class GameAccess
    {
        private static readonly AccessTools.FieldRef<Character, Quaternion> lookYaw =
            AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");
        private static readonly AccessTools.FieldRef<Player, float> lookPitch =
            AccessTools.FieldRefAccess<Player, float>("m_lookPitch");
        private static readonly AccessTools.FieldRef<Character, Vector3> lookDir =
            AccessTools.FieldRefAccess<Character, Vector3>("m_lookDir");
        private static readonly AccessTools.FieldRef<Character, Vector3> moveDir =
            AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Character, GameObject> visual =
            AccessTools.FieldRefAccess<Character, GameObject>("m_visual");
        /// <summary>
        /// Open-instance delegates: the object passed first becomes the receiver, so a Player works
        /// wherever Character or Humanoid is declared.
        /// </summary>
        private static readonly Action<Character> updateEye = AccessTools.MethodDelegate<Action<Character>>(
            AccessTools.Method(typeof(Character), "UpdateEyeRotation"));
        private static readonly Action<Humanoid, bool, bool> showHands = AccessTools.MethodDelegate<Action<Humanoid, bool, bool>>(
            AccessTools.Method(typeof(Humanoid), "ShowHandItems"));
        private static readonly Func<Character, bool> takeInput = AccessTools.MethodDelegate<Func<Character, bool>>(
            AccessTools.Method(typeof(Character), "TakeInput"));

        /// <summary>
        /// Returned by ref so a write lands in the player's own field.
        /// </summary>
        public static ref Quaternion LookYaw(Player player) => ref lookYaw(player);

        public static ref float LookPitch(Player player) => ref lookPitch(player);

        public static ref Vector3 LookDir(Player player) => ref lookDir(player);

        public static ref Vector3 MoveDir(Player player) => ref moveDir(player);

        public static GameObject Visual(Player player) => visual(player);

        public static void UpdateEyeRotation(Player player) => updateEye(player);

        /// <summary>
        /// Always passes false and true as the two flags.
        /// </summary>
        public static void ShowHandItems(Player player) => showHands(player, false, true);

        public static bool TakeInput(Player player) => takeInput(player);
    }
}
