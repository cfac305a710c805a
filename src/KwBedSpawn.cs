/*
 * Keeps one static record of the local player's spawn point when it is a bed aboard a ship. Using
 * a bed that has just become the spawn point records the ship id and the bed's place in the ship's
 * frame. Keep, called from Bed.IsCurrent and once a second from KwBedShipWhere, moves the
 * profile's spawn point to where that place now is. Current drops the record as soon as the
 * profile's spawn point has moved away from the last point set here, meaning another spawn was
 * chosen. Player.Save writes the record into the player's custom data under a per-world key, and
 * OnSpawned reads it back.
 */
using HarmonyLib;
using PatchGuard;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Keeps the spawn point a bed aboard a ship asks for where the ship is, from the moment the
    /// player lies down until any other place is chosen.
    /// </summary>
    [HarmonyPatch]
    public static class KwBedSpawn
    {
        private const string Prefix = "broadside_bed_";
        /// <summary>
        /// Moves shorter than this distance, in world units, are skipped.
        /// </summary>
        private const float Moved = 0.05f;
        /// <summary>
        /// Compared against a squared distance, so the record is dropped once the spawn point is
        /// more than 1 unit from At.
        /// </summary>
        private const float Stale = 1f;

        private static KwBedRecord record;

        [HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
        [HarmonyPostfix]
        private static void Interacted(Bed __instance, Humanoid human)
        {
            Guard.Run("Broadside bed aboard", Note, __instance, human);
        }

        [HarmonyPatch(typeof(Bed), nameof(Bed.IsCurrent))]
        [HarmonyPrefix]
        private static void Asked()
        {
            if (record != null)
            {
                Guard.Run("Broadside bed aboard", Keep);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Save))]
        [HarmonyPrefix]
        private static void Saving(Player __instance)
        {
            Guard.Run("Broadside bed aboard at save", Write, __instance);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        private static void Spawned(Player __instance)
        {
            Guard.Run("Broadside bed aboard at spawn", Read, __instance);
        }

        private static PlayerProfile Profile => Game.instance != null ? Game.instance.GetPlayerProfile() : null;

        private static void Note(Bed bed, Humanoid human)
        {
            PlayerProfile profile = Profile;

            if (human != Player.m_localPlayer || profile == null || ZNet.instance == null)
            {
                return;
            }

            Vector3 now = bed.GetSpawnPoint();

            // The record changes only when the interaction left the profile's spawn point at this
            // bed, within 0.01 units. Any other use of a bed leaves it alone.
            if (!profile.HaveCustomSpawnPoint() || (profile.GetCustomSpawnPoint() - now).sqrMagnitude > 0.0001f)
            {
                return;
            }

            KwShipRiders ship = bed.TryGetComponent(out KwShipRider rider) ? rider.On : null;

            // The message appears only when switching from no record to a ship bed, not on each
            // later use.
            if (ship != null && ship.Id != 0 && record == null)
            {
                Log.Info("Broadside: your spawn point is a bed aboard a ship; it moves with the ship.");
            }

            // A bed that is not aboard, or a ship with id 0, clears any earlier record.
            record = ship != null && ship.Id != 0
                ? new KwBedRecord(ZNet.instance.GetWorldUID(), ship.Id,
                                  ship.transform.InverseTransformPoint(now), now)
                : null;
        }

        /// <summary>
        /// Moves the spawn point along with the ship.
        /// </summary>
        public static void Keep()
        {
            PlayerProfile profile = Profile;
            KwBedRecord bed = Current(profile);
            KwShipRiders ship = bed != null ? KwShipRiders.Find(bed.Ship) : null;

            if (ship != null)
            {
                Move(profile, bed, ship.transform.TransformPoint(bed.Local));
            }
        }

        public static KwBedRecord Current(PlayerProfile profile)
        {
            // A record from another world is hidden but kept.
            if (record == null || profile == null || ZNet.instance == null
                || record.World != ZNet.instance.GetWorldUID())
            {
                return null;
            }

            // With At at (0,0,0), a spawn point at (0.8,0.5,0) has a squared distance of 0.89 and
            // keeps the record; one at (1,1,0) has 2 and drops it.
            if (!profile.HaveCustomSpawnPoint()
                || (profile.GetCustomSpawnPoint() - record.At).sqrMagnitude > Stale)
            {
                record = null;
            }

            return record;
        }

        public static void Move(PlayerProfile profile, KwBedRecord bed, Vector3 at)
        {
            // At is not updated on a skipped move, so small drifts add up until the point is 0.05
            // units from At.
            if ((at - bed.At).sqrMagnitude < Moved * Moved)
            {
                return;
            }

            profile.SetCustomSpawnPoint(at);
            // Updated after the spawn point is set, so Current's stale check compares against the
            // point just written.
            bed.At = at;
        }

        public static void Forget()
        {
            record = null;
        }

        // One record for each world.
        private static string Key => Prefix + ZNet.instance.GetWorldUID();

        private static void Write(Player player)
        {
            if (player != Player.m_localPlayer || ZNet.instance == null)
            {
                return;
            }

            // Goes through Current, so a stale record is also removed from the save.
            KwBedRecord now = Current(Profile);

            if (now != null)
            {
                player.m_customData[Key] = now.Format();
            }
            else
            {
                player.m_customData.Remove(Key);
            }
        }

        private static void Read(Player player)
        {
            if (player != Player.m_localPlayer || ZNet.instance == null)
            {
                return;
            }

            long world = ZNet.instance.GetWorldUID();

            // A record for this world already in memory wins over the saved text.
            if (record != null && record.World == world)
            {
                return;
            }

            // Text that fails to parse leaves no record.
            record = player.m_customData.TryGetValue(Key, out string text) ? KwBedRecord.Parse(text, world) : null;
        }
    }
}
