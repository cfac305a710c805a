using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside
{
    /// <summary>
    /// The broadside: on a ship the captain steers, <b>U</b> fires every cannon of one side that is loaded, and the
    /// unmanned ones are reloaded out of his own pack. Only one side fires on a keystroke: the one the captain looks toward.
    /// </summary>
    public static class KwBroadside
    {
        public const KeyCode Key = KeyCode.U;
        public const KeyCode ArcsKey = KeyCode.J;
        public const string KeyName = "U";
        public const string ArcsKeyName = "J";

        private static readonly List<(KwArm arm, float due)> due = new List<(KwArm, float)>();
        private static readonly List<KwArm> list = new List<KwArm>();

        // The ship whose arms are in the list, and when they were read.
        private static Ship listed;
        private static float listedAt;

        // The hull's child count when read, so a piece added since is picked up at once.
        private static int listedParts;

        /// <summary>Seconds between the shots of a broadside, so it ripples down the side.</summary>
        public const float Ripple = 0.15f;

        /// <summary>How long the list of placed arms is kept before it is read again.</summary>
        private const float Every = 5f;

        public static void Install()
        {
            // A headless server has no player or keys, so the ticker is never created there.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            var host = new GameObject("Broadside_CannonsTicker");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<KwBroadsideTicker>();
        }

        /// <summary>
        /// Every frame: take the helm's keys, fire what is due, and keep the reloads, arcs and counts going.
        /// </summary>
        public static void Tick()
        {
            Player captain = Player.m_localPlayer;
            Ship ship = captain != null ? Steered(captain) : null;
            var aboard = ship != null ? Aboard(ship) : null;
            bool cannons = aboard != null && aboard.Count > 0;

            // TakeInput keeps the keys from firing while a menu or the chat has the input.
            if (cannons && Hotkeys.Hotkey.Pressed(Key) && captain.TakeInput()) Order(captain, ship.transform, aboard);
            if (cannons && Hotkeys.Hotkey.Pressed(ArcsKey) && captain.TakeInput() && !InventoryGui.IsVisible() && !Minimap.IsOpen())
                KwShotArcs.On = !KwShotArcs.On;

            KwHelmRows.Show(cannons);

            Fire(captain);
            KwBroadsideReload.Tick();
            KwBroadsideLoad.Tick(captain, cannons ? aboard : null);
            KwShotArcs.Tick(captain, ship, cannons ? aboard : null);
            KwReloadRows.Tick(ship, cannons ? aboard : null);
        }

        /**<summary>The ship a player steers, if it is one of ours.</summary>*/
        public static Ship Steered(Player player)
        {
            Ship ship = player.GetControlledShip();
            return ship != null && ship.GetComponent<KwShipBody>() != null ? ship : null;
        }

        /// <summary>Our arms placed on this hull, read off its children and kept for a few seconds.</summary>
        public static List<KwArm> Aboard(Ship ship)
        {
            int parts = ship.transform.childCount;
            // A new child on the hull forces a reread before the five seconds are up, so a freshly
            // built cannon joins the next broadside.
            if (ship == listed && parts == listedParts && Time.time < listedAt + Every) return list;

            listed = ship;
            listedParts = parts;
            listedAt = Time.time;

            list.Clear();
            list.AddRange(ship.GetComponentsInChildren<KwArm>());

            // Nearest the prow first, so a broadside ripples from bow to stern.
            Vector3 at = ship.transform.position;
            Vector3 ahead = ship.transform.forward;
            // Arms are sorted by descending distance along the bow, so the prow one comes first.
            list.Sort((a, b) => Vector3.Dot(b.transform.position - at, ahead).CompareTo(Vector3.Dot(a.transform.position - at, ahead)));
            return list;
        }

        /// <summary>
        /// Whether the captain is looking to port of the hull.
        ///
        /// The side follows the camera; without one it falls back to the body's look direction.
        /// </summary>
        public static bool LooksPort(Player captain, Transform ship)
        {
            Camera cam = Utils.GetMainCamera();
            Vector3 look = cam != null ? cam.transform.forward : captain.GetLookDir();

            // The vertical part of forward × look: negative when the look lies left of the bow, to port.
            Vector3 ahead = ship.forward;
            // For example, bow (0,0,1) and look (-1,0,0) give -1 < 0, which is port.
            return ahead.z * look.x - ahead.x * look.z < 0f ? true : false;
        }

        /// <summary>The order: fire what of this side is loaded, then count what the reloads will cost.</summary>
        /// <remarks>
        /// A gun already queued to fire counts as firing again rather than as a shortfall, so pressing twice does not
        /// count it twice. The unmanned guns that fire are set against the captain's pack in
        /// <see cref="KwBroadsideReload.Forecast"/>, so he is told how many will reload and what he is short of.
        /// </remarks>
        private static void Order(Player captain, Transform ship, List<KwArm> aboard)
        {
            bool port = LooksPort(captain, ship);
            var volley = new KwVolley { Port = port };
            var firing = new List<KwArm>();
            float now = Time.time;

            foreach (KwArm arm in aboard)
            {
                // Arms with a broken link, or on the other side, are not counted in Aboard at all.
                if (arm == null || !arm.Link.Valid || KwReloadCount.Port(ship, arm) != port) continue;

                volley.Aboard++;
                bool queued = due.Exists(d => ReferenceEquals(d.arm, arm));
                // A gun already queued skips the readiness check and keeps its original time.
                if (!queued && !Count(arm, ref volley)) continue;

                // Each gun is due one ripple after the one before it.
                if (!queued) due.Add((arm, now + Ripple * volley.Fired));
                // Only unmanned guns are reloaded from the pack, so only they go into the cost
                // forecast.
                if (!arm.Manned) firing.Add(arm);
                volley.Fired++;
            }

            volley.Reloads = KwBroadsideReload.Forecast(firing, KwBroadsideReload.Store(captain), out volley.ShortOf);
            // Unmanned firing guns the pack cannot cover count as short.
            volley.Short = firing.Count - volley.Reloads;
            captain.Message(MessageHud.MessageType.TopLeft, KwArmWords.Broadside(volley));
        }

        /// <summary>Whether a gun of this side can fire now; if not, counted as reloading or as empty.</summary>
        private static bool Count(KwArm arm, ref KwVolley volley)
        {
            if (arm.Orderable) return true;

            if (arm.State.Busy || KwBroadsideReload.Queued(arm))
                volley.Reloading++;
            else
                volley.Empty++;
            return false;
        }

        /// <summary>Fire every queued shot whose time has come.</summary>
        private static void Fire(Player captain)
        {
            // The index moves on only when an entry stays, because RemoveAt shifts the later
            // entries down.
            for (int i = 0; i < due.Count; )
            {
                if (Time.time < due[i].due) { i++; continue; }

                (KwArm arm, _) = due[i];
                due.RemoveAt(i);
                // Shots still queued after the captain leaves the helm are dropped rather than
                // fired.
                if (captain != null && arm != null) arm.OrderShot(captain);
            }
        }
    }

    /// <summary>Drives <see cref="KwBroadside.Tick"/> from Unity's Update.</summary>
    public sealed class KwBroadsideTicker : MonoBehaviour
    {
        private void Update()
        {
            // A fault is reported and swallowed, so one bad frame does not stop later ticks.
            try { KwBroadside.Tick(); }
            catch (Exception e) { PatchGuard.Guard.Report(e, "Broadside broadside"); }
        }
    }
}
