/*
 * Wraps private Player and GameCamera members in typed accessors that Harmony binds by name once,
 * when the class first initializes. Later calls go through those stored delegates and field
 * references and skip any further lookups. The getters read the live fields on each call, and
 * Distance returns a reference the caller can write through.
 */
using HarmonyLib;
using System;
using UnityEngine;
namespace BuildCamera
{
    internal static class GameAccess
    {
        /// <summary>
        /// Open-instance delegate: the Player passed in becomes the receiver of the private
        /// TakeInput call.
        /// </summary>
        private static readonly Func<Player, bool> takeInput = AccessTools.MethodDelegate<Func<Player, bool>>(
            AccessTools.Method(typeof(Player), "TakeInput"));
        private static readonly AccessTools.FieldRef<Player, int> placeMask =
            AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
        private static readonly AccessTools.FieldRef<Player, int> waterMask =
            AccessTools.FieldRefAccess<Player, int>("m_placeWaterRayMask");
        private static readonly AccessTools.FieldRef<Player, int> removeMask =
            AccessTools.FieldRefAccess<Player, int>("m_removeRayMask");
        private static readonly AccessTools.FieldRef<Player, GameObject> ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<GameCamera, float> distance =
            AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
        private static readonly AccessTools.FieldRef<GameCamera, Camera> view =
            AccessTools.FieldRefAccess<GameCamera, Camera>("m_camera");
        private static readonly AccessTools.FieldRef<GameCamera, AudioListener> listener =
            AccessTools.FieldRefAccess<GameCamera, AudioListener>("m_listner");

        /// <summary>
        /// A null player yields false without calling the delegate.
        /// </summary>
        public static bool TakeInput(Player player) =>
            player != null && takeInput(player);

        /// <summary>
        /// The water flag chooses which stored mask is read, e.g. true reads m_placeWaterRayMask.
        /// </summary>
        public static int PlaceMask(Player player, bool water) =>
            (water ? waterMask : placeMask)(player);

        public static int RemoveMask(Player player) => removeMask(player);

        public static GameObject Ghost(Player player) => ghost(player);

        /// <summary>
        /// Returned by ref so callers can change the camera distance in place as well as read it.
        /// </summary>
        public static ref float Distance(GameCamera camera) => ref distance(camera);

        public static Camera View(GameCamera camera) => view(camera);

        public static AudioListener Listener(GameCamera camera) => listener(camera);
    }
}
