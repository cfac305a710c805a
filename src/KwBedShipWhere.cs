/*
 * Lets a client ask the server, through a routed call, where a ship id is. The server replies only
 * to the asker with a found flag, a position and a rotation. Take stores each reply in a static
 * table keyed by ship, and Answered removes it when read, so each reply is used once; Ask clears
 * any old reply before sending. Install registers both calls when ZNet wakes. It also hangs a
 * component under the ZNet object whose Update runs KwBedSpawn.Keep once a second while a local
 * player exists.
 */
using System.Collections.Generic;
using HarmonyLib;
using PatchGuard;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Where a bed aboard a ship is, asked of the server. Only the server holds the piece's
    /// record, and a routed call reaches it.
    /// </summary>
    public sealed class KwBedShipWhere : MonoBehaviour
    {
        public const string AskCall = "BS_BedShipWhere";
        public const string AnswerCall = "BS_BedShipIs";

        private const float Every = 1f;

        /// <summary>
        /// Shared by every caller and keyed by ship id, so two questions about one ship share a
        /// single slot.
        /// </summary>
        private static readonly Dictionary<long, (bool found, Vector3 at, Quaternion turn)> answers
            = new Dictionary<long, (bool, Vector3, Quaternion)>();

        private float next;

        public static void Install(ZNet net)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;

            // Both calls are registered on every peer; Answer itself ignores the call unless this
            // peer is the server.
            rpc.Register<long>(AskCall, (sender, ship) =>
                Guard.Run("Broadside bed aboard: where", () => Answer(sender, ship)));

            rpc.Register<ZPackage>(AnswerCall, (_, package) =>
                Guard.Run("Broadside bed aboard: there", () => Take(package)));

            GameObject on = new GameObject("BS_bed_aboard");
            on.transform.SetParent(net.transform, false);
            on.AddComponent<KwBedShipWhere>();
        }

        private void Update()
        {
            if (Time.time < next)
            {
                return;
            }

            // The next run is scheduled before the work, so Keep runs at most once per Every
            // second.
            next = Time.time + Every;

            if (Player.m_localPlayer != null)
            {
                Guard.Run("Broadside bed aboard", KwBedSpawn.Keep);
            }
        }

        /// <summary>
        /// Asks where a ship is. The answer comes back whenever the server has it.
        /// </summary>
        public static void Ask(long ship)
        {
            answers.Remove(ship);
            // Before the routed call system exists nothing is sent, and Answered keeps returning
            // false.
            ZRoutedRpc.instance?.InvokeRoutedRPC(AskCall, ship);
        }

        public static bool Answered(long ship, out bool found, out Vector3 at, out Quaternion turn)
        {
            found = false;
            at = Vector3.zero;
            turn = Quaternion.identity;

            if (!answers.TryGetValue(ship, out (bool found, Vector3 at, Quaternion turn) one))
            {
                return false;
            }

            // Removed on read, so a second Answered for the same ship returns false until a new
            // reply arrives.
            answers.Remove(ship);
            found = one.found;
            at = one.at;
            turn = one.turn;

            return true;
        }

        private static void Answer(long sender, long ship)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // When the ship is unknown, a zero position and identity rotation are still written,
            // so the packet layout never changes.
            ZDO zdo = KwShipFinder.ById(ship);
            ZPackage package = new ZPackage();

            package.Write(ship);
            package.Write(zdo != null);
            package.Write(zdo != null ? zdo.GetPosition() : Vector3.zero);
            package.Write(zdo != null ? zdo.GetRotation() : Quaternion.identity);

            // Sent back to the asking peer only, not broadcast.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerCall, package);
        }

        private static void Take(ZPackage package)
        {
            long ship = package.ReadLong();
            bool found = package.ReadBool();
            Vector3 at = package.ReadVector3();

            // Fields are read in the order Answer wrote them: long, bool, vector, quaternion.
            answers[ship] = (found, at, package.ReadQuaternion());
        }
    }

    /// <summary>
    /// Sets up the calls when the network starts.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    public static class KwBedShipWhereWake
    {
        [HarmonyPostfix]
        private static void Postfix(ZNet __instance)
        {
            try
            {
                KwBedShipWhere.Install(__instance);
            }
            catch (System.Exception e)
            {
                // A failure is logged and ZNet.Awake still finishes.
                Log.Error($"Broadside bed aboard could not be made: {e}");
            }
        }
    }
}
