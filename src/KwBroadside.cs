using System;
using System.Collections.Generic;
using Hotkeys;
using PatchGuard;
using UnityEngine;

namespace Broadside;

// The helm's broadside: one key fires the guns on the side the captain looks
// toward, the other shows or hides the shot arcs.
public static class KwBroadside
{
    public const KeyCode Key = KeyCode.U;
    public const KeyCode ArcsKey = KeyCode.J;
    public const string KeyName = "U";
    public const string ArcsKeyName = "J";

    // Seconds between one gun's shot and the next in the same order.
    public const float Ripple = 0.15f;

    /// <summary>
    /// A fresh walk is taken at most this many seconds apart even when the ship and its child count
    /// look unchanged, so a swap that keeps the count the same shows up within 5 seconds.
    /// </summary>
    const float Every = 5f;

    // The last walk of Aboard, kept while the ship and its count of parts stay
    // the same, and for at most Every seconds.
    static Ship listed;
    static float listedAt;
    static int listedParts;

    public static void Install()
    {
        // A headless server has no graphics device, and the ticker is Update
        // work over every ship's hierarchy on a client that renders nothing.
        if (SystemInfo.graphicsDeviceType
            == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

        var host = new GameObject("Broadside_CannonsTicker");
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<KwBroadsideTicker>();
    }

    public static void Tick()
    {
        var player = Player.m_localPlayer;
        var ship = player != null ? Steered(player) : null;
        var aboard = ship != null ? Aboard(ship) : null;
        var has = aboard != null && aboard.Count > 0;

        // The && chain means TakeInput is only asked once the key is down, so input is not claimed
        // on frames without the key.
        if (has && Hotkey.Pressed(Key) && player.TakeInput()) Order(player, ship.transform, aboard);

        if (has && Hotkey.Pressed(ArcsKey) && player.TakeInput()
            && !InventoryGui.IsVisible() && !Minimap.IsOpen())
        {
            KwShotArcs.On = !KwShotArcs.On;
        }

        KwHelmRows.Show(has);
        // Fire runs even when no ship is steered, so shots already ordered still go off after the
        // captain leaves the helm. With no local player, due shots are dropped unfired.
        Fire(player);
        KwBroadsideReload.Tick();

        KwBroadsideLoad.Tick(player, has ? aboard : null);
        KwPileAsk.Tick();

        KwShotArcs.Tick(player, ship, has ? aboard : null);
        KwReloadRows.Tick(ship, has ? aboard : null);
    }

    // The ship the helm is steering, if it belongs to us.
    public static Ship Steered(Player player)
    {
        var ship = player.GetControlledShip();
        return ship != null && ship.GetComponent<KwShipBody>() != null ? ship : null;
    }

    // Every weapon of ours on one ship, sorted bow to stern.
    static readonly List<KwArm> list = [];

    public static List<KwArm> Aboard(Ship ship)
    {
        var parts = ship.transform.childCount;
        // The child count is a cheap check for parts added or removed, so most frames reuse the
        // list.
        if (ship == listed && parts == listedParts && Time.time < listedAt + Every)
            return list;

        listed = ship;
        listedParts = parts;
        listedAt = Time.time;

        list.Clear();
        list.AddRange(ship.GetComponentsInChildren<KwArm>());

        // Bow is ahead: the furthest forward comes first.
        var at = ship.transform.position;
        var ahead = ship.transform.forward;
        // Comparing b before a puts the largest forward distance first. A gun 3 m ahead (dot 3)
        // sorts before one 2 m behind (dot -2).
        list.Sort((a, b) =>
            Vector3.Dot(b.transform.position - at, ahead)
            .CompareTo(Vector3.Dot(a.transform.position - at, ahead)));
        return list;
    }

    // Whether the captain looks to port of the ship: the camera's view when
    // there is a camera, else the player's own look direction.
    public static bool LooksPort(Player captain, Transform ship)
    {
        var cam = Utils.GetMainCamera();
        var look = cam != null ? cam.transform.forward : captain.GetLookDir();
        var right = ship.forward;
        // With the ship heading +z and a look along -x, this is 1·(-1) − 0·0 = −1, so port. Only
        // the horizontal parts count, so looking up or down does not change the side.
        return (right.z * look.x - right.x * look.z) < 0f;
    }

    static void Order(Player captain, Transform ship, List<KwArm> aboard)
    {
        var volley = new KwVolley { Port = LooksPort(captain, ship) };
        var firing = new List<KwArm>();
        var now = Time.time;
        foreach (var arm in aboard)
        {
            if (arm == null || !arm.Link.Valid
                || KwReloadCount.Port(ship, arm) != volley.Port) continue;

            volley.Aboard++;

            // A gun already waiting to fire keeps its slot and time. It is still counted in Fired,
            // so new guns are spaced after it.
            var already = due.Exists(d => d.arm == arm);
            if (!already && !Count(arm, ref volley)) continue;

            // A gun's delay is Ripple times the guns ahead of it in this order: the third fires
            // 0.3 s after the first.
            if (!already) due.Add((arm, now + Ripple * volley.Fired));
            // Manned guns fire but are left out of the reload forecast.
            if (!arm.Manned) firing.Add(arm);
            volley.Fired++;
        }

        volley.Reloads = KwBroadsideReload.Forecast(firing, KwBroadsideReload.Store(captain, ship.GetComponent<KwShipRiders>()), out volley.ShortOf);
        // Short is the guns that fire but will not load from the stores as they stand.
        volley.Short = firing.Count - volley.Reloads;
        captain.Message(MessageHud.MessageType.TopLeft, KwArmWords.Broadside(in volley));
    }

    // Whether a gun takes the order; the rest are counted as reloading or
    // empty.
    static bool Count(KwArm arm, ref KwVolley volley)
    {
        if (arm.Orderable) return true;

        if (arm.State.Busy || KwBroadsideReload.Queued(arm)) volley.Reloading++;
        else volley.Empty++;
        return false;
    }

    // Spread out as the order lands rather than as the captain last fired, so
    // it ripples down the rail. Whoever aims when the time comes decides what
    // is shot: this is only the part that pulls each trigger.
    static readonly List<(KwArm arm, float at)> due = [];

    static void Fire(Player captain)
    {
        // The index only advances past entries still waiting. A removal shifts the next entry into
        // p.
        for (var p = 0; p < due.Count;)
        {
            if (Time.time < due[p].at) { p++; continue; }

            var arm = due[p].arm;
            due.RemoveAt(p);
            // The entry is removed even when it cannot fire, so a lost captain or gun never stays
            // due.
            if (captain != null && arm != null) arm.OrderShot(captain);
        }
    }
}

// Runs the broadside every frame.
public sealed class KwBroadsideTicker : MonoBehaviour
{
    void Update()
    {
        try { KwBroadside.Tick(); }
        catch (Exception x) { Guard.Report(x, "Broadside broadside"); }
    }
}
