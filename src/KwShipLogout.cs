using System;
using System.Collections;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

// Staying aboard through a logout. On save, the ship the player is on and his pose relative to
// it are written into the character's custom data, one key per world. When he spawns again near
// where he was, he is put back on that ship once it is loaded and built.

[HarmonyPatch]
public static class KwShipLogout
{
    private const string Prefix = "broadside_aboard_";
    private const float Patience = 30f;   // how long to wait for the ship to be built
    private const float Near = 40f;       // what counts as being back where you were, and not elsewhere
    private const float Lift = 1.5f;      // heights tried for a clear spot, above the deck

    private const float Step = 0.1f;
    /// <summary>
    /// Null without a network, which stops both saving and restoring.
    /// </summary>
    private static string Key => ZNet.instance == null ? null : Prefix + ZNet.instance.GetWorldUID();

    [HarmonyPatch(typeof(Player), nameof(Player.Save)), HarmonyPrefix]
    private static void Saving(Player __instance) => PatchGuard.Guard.Run("Broadside aboard at save", Remember, __instance);

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned)), HarmonyPostfix]
    private static void Spawned(Player __instance) => PatchGuard.Guard.Run("Broadside aboard at login", Arm, __instance);

    // Only the local player is remembered; when he is on no ship the key is removed.
    private static void Remember(Player player)
    {
        string key = Key;
        if (player != Player.m_localPlayer || key == null) return;
        KwShipRiders ship = Aboard(player);
        // An id of 0 is treated as no ship.
        if (ship == null || ship.Id == 0)
        {
            player.m_customData.Remove(key);
            return;
        }
        Transform piece = ship.transform;
        Vector3 foreAndAft = piece.InverseTransformPoint(player.transform.position), world = player.transform.position;
        // The heading is kept relative to the ship, between -180 and 180.
        float sails = Mathf.DeltaAngle(piece.eulerAngles.y, player.transform.eulerAngles.y);
        // The saved string has eight `;` parts (id, local xyz, heading, world xyz), which is what
        // `Read` expects.
        player.m_customData[key] = string.Join(";", ship.Id.ToString(CultureInfo.InvariantCulture), F(foreAndAft.x), F(foreAndAft.y), F(foreAndAft.z),
            F(sails), F(world.x), F(world.y), F(world.z));
    }

    // The ship the player is on, or failing that a loaded one whose hull he is over.
    private static KwShipRiders Aboard(Player player)
    {
        Ship local = Ship.GetLocalShip();
        KwShipRiders owned = local != null ? local.GetComponent<KwShipRiders>() : null;
        if (owned != null) return owned;
        foreach (KwShipRiders fellows in KwShipRiders.Loaded)
        {
            KwBpHull measured = fellows != null ? fellows.GetComponent<KwShipBody>()?.Hull : null;
            if (measured != null && KwShipBreakRules.Over(fellows.transform.InverseTransformPoint(player.transform.position), measured)) return fellows;
        }
        return null;
    }

    // The stored pose is used once: it is removed, and only acted on when the player spawned
    // near where it was saved.
    private static void Arm(Player player)
    {
        string key = Key;
        if (player != Player.m_localPlayer || key == null || !player.m_customData.TryGetValue(key, out string stored)) return;
        // The key is removed before the pose is parsed, so a broken entry is not tried again.
        player.m_customData.Remove(key);
        if (!Read(stored, out long want, out Vector3 at, out float sails, out Vector3 world)) return;
        // Beyond 40 m the player is taken to have spawned somewhere else, and is left there.
        if ((player.transform.position - world).sqrMagnitude > Near * Near) return;
        KwBpRunner.Run("Broadside aboard at login", Return(player, want, at, sails), () => { });
    }

    private static IEnumerator Return(Player player, long id, Vector3 at, float sails)
    {
        float until = Time.time + Patience;
        KwShipRiders ship = null;
        while (Time.time < until && player != null && (ship = Built(id)) == null) yield return null;
        // One more frame before placing the player.
        yield return null;
        if (ship == null || player == null || player.IsDead()) yield break;
        Transform piece = ship.transform;
        KwClimbRoom.Place(player, Clear(player, piece.TransformPoint(at)));
        player.transform.rotation = Quaternion.Euler(0f, piece.eulerAngles.y + sails, 0f);
        Log.Info("Broadside: back on the ship you logged off on.");
    }

    // The loaded ship with that id, but only once it is built.
    private static KwShipRiders Built(long id)
    {
        foreach (KwShipRiders ship in KwShipRiders.Loaded)
            if (ship != null && ship.Id == id && ship.GetComponent<KwShipBody>()?.Built == true) return ship;
        return null;
    }

    // The lowest height over the stored spot where the player fits, or just above the spot when
    // there is none.
    private static Vector3 Clear(Player player, Vector3 feet)
    {
        // Heights from 5 cm to 1.5 m in 10 cm steps, about fifteen tries.
        for (float lift = 0.05f; lift <= Lift; lift += Step)
            if (KwClimbRoom.Fits(player, feet + Vector3.up * lift)) return feet + Vector3.up * lift;
        return feet + Vector3.up * 0.05f;
    }

    private static bool Read(string text, out long id, out Vector3 at, out float sails, out Vector3 world)
    {
        id = 0;
        at = world = Vector3.zero;
        sails = 0f;
        string[] part = text.Split(';');
        float[] value = new float[7];
        // Both a wrong part count and a bad id leave the id at zero and return false.
        if (part.Length != 8 || !long.TryParse(part[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
        {
            id = 0L;
            return false;
        }
        for (int i = 0; i < 7; i++)
            if (!float.TryParse(part[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out value[i])) return false;
        at = new Vector3(value[0], value[1], value[2]);
        sails = value[3];
        world = new Vector3(value[4], value[5], value[6]);
        return true;
    }

    /// <summary>
    /// Up to three decimals, so a stored position can be off by up to half a millimetre.
    /// </summary>
    private static string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
