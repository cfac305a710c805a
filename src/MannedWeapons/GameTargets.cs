/*
 * Names the private methods and fields the weapon code relies on and reports any that the loaded
 * game types lack, so a caller can check compatibility before patching or reading them.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
namespace MannedWeapons
{
    internal static class GameTargets
    {
        private static readonly (Type type, string member)[] Methods = {
            (typeof(Player), "SetControls"),
            (typeof(Player), "SetMouseLook"),
            (typeof(Character), "UpdateRotation"),
            (typeof(Character), "UpdateEyeRotation"),
            (typeof(Humanoid), "ShowHandItems"),
            (typeof(Character), "TakeInput")
        };
        private static readonly (Type type, string member)[] Fields = {
            (typeof(Character), "m_lookYaw"),
            (typeof(Player), "m_lookPitch"),
            (typeof(Character), "m_lookDir"),
            (typeof(Character), "m_moveDir"),
            (typeof(Character), "m_visual")
        };

        /// <summary>
        /// Methods are checked before fields; each miss is listed as Type.member, e.g.
        /// Character.m_lookDir, and an empty list means every entry resolved.
        /// </summary>
        public static List<string> Missing()
        {
            var missing = new List<string>();
            foreach (var (type, member) in Methods)
            {
                if (AccessTools.Method(type, member) == null)
                    missing.Add(type.Name + "." + member);
            }
            foreach (var (type, member) in Fields)
            {
                if (AccessTools.Field(type, member) == null)
                    missing.Add(type.Name + "." + member);
            }
            return missing;
        }
    }
}
