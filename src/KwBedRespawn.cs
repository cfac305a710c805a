/*
 * Harmony prefix on Game.FindSpawnPoint that, while Holds returns true, reports that no point was
 * found, with a zero point and no logout point. Holds groups calls into attempts: a call more than
 * Gap seconds after the previous one starts a new attempt. It then looks up the bed record. If the
 * ship is loaded, the spawn point follows the ship until its body is built and has settled. If the
 * ship is not loaded, the server is asked once per attempt where the ship is, and the answer is
 * awaited. The game's own search resumes once Holds returns false.
 */
using HarmonyLib;
using PatchGuard;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Where a dead player comes back. While the spawn point is a bed aboard a ship, the search
    /// waits until the ship is found and built.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.FindSpawnPoint))]
    public static class KwBedRespawn
    {
        /// <summary>
        /// Seconds from the start of an attempt that the server's answer is awaited.
        /// </summary>
        private const float Answer = 3f;
        /// <summary>
        /// Seconds from the start of an attempt after which no waiting is done at all.
        /// </summary>
        private const float Patience = 20f;

        // Once the hull stands the timbers still settle, for a moment after.
        private const float Settle = 0.5f;

        // A pause longer than this starts a new attempt.
        private const float Gap = 1f;

        private static float last = -99f;
        private static float started;
        private static float built;
        private static Asked asked;

        [HarmonyPrefix]
        private static bool Prefix(Game __instance, ref bool __result, ref Vector3 point,
                                   ref bool usedLogoutPoint)
        {
            // When Holds finds nothing to wait for, the original FindSpawnPoint runs unchanged.
            if (!Guard.Run("Broadside bed aboard respawn", Holds, __instance))
            {
                return true;
            }

            Vector3 place = Vector3.zero;

            __result = false;
            point = place;
            usedLogoutPoint = false;

            return false;
        }

        private static bool Holds(Game game)
        {
            Begin();

            PlayerProfile profile = game.m_playerProfile;

            // No waiting without a profile, when a logout point is used instead of a respawn after
            // death, or once the attempt is more than 20 seconds old.
            if (profile == null || ((!game.m_respawnAfterDeath && profile.HaveLogoutPoint())
                                    || Time.time - started > Patience))
            {
                return false;
            }

            KwBedRecord bed = KwBedSpawn.Current(profile);

            if (bed == null)
            {
                return false;
            }

            KwShipRiders ship = KwShipRiders.Find(bed.Ship);

            return ship != null ? Boarding(ship, bed, profile) : Asking(bed, profile);
        }

        private static void Begin()
        {
            // Calls at 0.0, 0.5 and 1.0 s share one attempt. A call 1.5 s after the previous one
            // resets the clock, the build time and the server question.
            if (Time.time - last > Gap)
            {
                started = Time.time;
                // A negative value means the built hull has not been seen yet in this attempt.
                built = -1f;
                asked = Asked.Not;
            }

            last = Time.time;
        }

        private static bool Boarding(KwShipRiders ship, KwBedRecord bed, PlayerProfile profile)
        {
            KwBedSpawn.Move(profile, bed, ship.transform.TransformPoint(bed.Local));

            // A ship without a KwShipBody counts as built and goes straight to the settle wait.
            if (ship.TryGetComponent(out KwShipBody body) && !body.Built)
            {
                return true;
            }

            if (built < 0f)
            {
                built = Time.time;
            }

            // If the hull is first seen built at t = 10, the search is held until t = 10.5.
            return Time.time - built < Settle;
        }

        private static bool Asking(KwBedRecord bed, PlayerProfile profile)
        {
            // Only one answer is used per attempt; later calls let the game's search go on.
            if (asked == Asked.Answered)
            {
                return false;
            }

            if (asked == Asked.Not)
            {
                asked = Asked.Sent;
                KwBedShipWhere.Ask(bed.Ship);
            }

            if (!KwBedShipWhere.Answered(bed.Ship, out bool found, out Vector3 at, out Quaternion turn))
            {
                // With no answer yet, the wait lasts until 3 seconds after the attempt began.
                // After that, the profile's current spawn point is used as it is.
                return Time.time - started < Answer;
            }

            asked = Asked.Answered;

            if (found)
            {
                // The ship's position plus its rotation applied to the local offset: the same as
                // TransformPoint, without scale.
                KwBedSpawn.Move(profile, bed, at + turn * bed.Local);
            }
            else
            {
                // The server does not know the ship, so the record is dropped and the spawn point
                // is treated like any other.
                KwBedSpawn.Forget();
            }

            return false;
        }

        private enum Asked
        {
            Not,
            Sent,
            Answered
        }
    }
}
