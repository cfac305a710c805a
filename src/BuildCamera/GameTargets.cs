/*
 * Lists, by name, the private methods and fields the camera code reaches by reflection, and
 * reports which ones the loaded game types lack. Missing walks both tables and returns the
 * qualified names, so a caller can check the result before relying on the accessors.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
namespace BuildCamera
{
    internal static class GameTargets
    {
        /// <summary>
        /// Each entry pairs the declaring type with the member name AccessTools searches for.
        /// </summary>
        private static readonly (Type type, string member)[] Methods = {
            (typeof(GameCamera), "GetCameraPosition"),
            (typeof(GameCamera), "UpdateListner"),
            (typeof(LightLod), "GetLightReferencePoint"),
            (typeof(Menu), "Update"),
            (typeof(Player), "Update"),
            (typeof(Player), "TakeInput"),
            (typeof(Player), "SetMouseLook"),
            (typeof(Player), "SetControls"),
            (typeof(Player), "PieceRayTest"),
            (typeof(Player), "RemovePiece"),
            (typeof(Player), "CopyPiece"),
            (typeof(Player), "UpdateWearNTearHover")
        };
        private static readonly (Type type, string member)[] Fields = {
            (typeof(Player), "m_placeRayMask"),
            (typeof(Player), "m_placeWaterRayMask"),
            (typeof(Player), "m_removeRayMask"),
            (typeof(Player), "m_placementGhost"),
            (typeof(GameCamera), "m_distance"),
            (typeof(GameCamera), "m_camera"),
            (typeof(GameCamera), "m_listner")
        };

        /// <summary>
        /// Returns an empty list when every member resolves; a miss is recorded as Type.member,
        /// e.g. Player.TakeInput.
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
