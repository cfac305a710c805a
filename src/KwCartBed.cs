using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
/// <summary>
/// The hashes key values stored on the cart's ZDO.
/// </summary>
public static class KwCargoCart {
    public const string Prefab = "Cart";
    public static readonly int PrefabHash = "Cart".GetStableHashCode();
    public static readonly int IdHash = "kwc_cart_uid".GetStableHashCode();
    public static readonly int CartHash = "kwc_cart".GetStableHashCode();
    public static readonly int SlotHash = "kwc_cart_slot".GetStableHashCode();
    public static readonly int YawHash = "kwc_cart_yaw".GetStableHashCode();
    public const string UnloadRpc = "KWC_Unload";
    public const float Patience = 30;
    public const float Gap = .3f;
    public const float MostBelow = 2;
}

/// <summary>
/// A cart that carries riders: they're parented to it and go where it goes.
/// </summary>
public sealed class KwCartBed : MonoBehaviour {
    const float Again = 2;     // how often an unclaimed cart asks for one

    /// <summary>
    /// These registries are static and shared by every cart.
    /// </summary>
    static readonly List<KwCartBed> loaded = new List<KwCartBed>();
    static readonly HashSet<long> gone = new HashSet<long>();
    static readonly Dictionary<Inventory, KwCartBed> stores = new Dictionary<Inventory, KwCartBed>();

    readonly List<KwCartRider> riders = new List<KwCartRider>();
    /// <summary>
    /// The shape is measured from the first cart that starts and then reused for all carts.
    /// </summary>
    static KwCartShape? shape;
    ZNetView view;
    Rigidbody body;
    float looked = -99;
    Vagon cart;
    Inventory store;

    public static int Carried { get; private set; }
    public static int Stores => stores.Count;
    public static IReadOnlyList<KwCartBed> Loaded => loaded;

    public IReadOnlyList<KwCartRider> Riders => riders;
    public ZDO Zdo => view != null ? view.GetZDO() : null;
    public long Id => Zdo?.GetLong(KwCargoCart.IdHash, 0) ?? 0;
    public KwCartShape Shape => shape ?? KwCartShape.Game;
    public Container Store => cart != null ? cart.m_container : null;
    public Vagon Cart => cart;

    void Awake() {
        view = GetComponent<ZNetView>();
        body = GetComponent<Rigidbody>();
        cart = GetComponent<Vagon>();
        if (Zdo == null || body == null || cart == null) enabled = false;
    }

    void Start() => PatchGuard.Guard.Run("Broadside cart bed", b => b.Begin(), this);

    void Begin() {
        if (!enabled) return;
        shape = shape ?? KwCartShape.Measure(transform, body);
        store = Store != null ? Store.GetInventory() : null;
        if (store != null) stores[store] = this;
        loaded.Add(this);
    }

    void OnDestroy() {
        loaded.Remove(this);
        if (store != null) stores.Remove(store);
        Carried -= riders.Count;
        riders.Clear();
    }

    public static KwCartBed Find(long id) {
        if (id == 0) return null;
        foreach (var bed in loaded)
            if (bed != null && bed.Zdo != null && bed.Id == id) return bed;
        return null;
    }

    public static bool Gone(long id) => id != 0 && gone.Contains(id);
    public static void Destroyed(long id) { if (id != 0) gone.Add(id); }

    /// <summary>A cart bed's own store takes nothing while it isn't loading.</summary>
    public static bool Refuses(Inventory inventory)
        => stores.Count > 0 && stores.TryGetValue(inventory, out var bed)
           && bed != null && bed.Store != null && !bed.Store.m_loading;

    /// <summary>
    /// Takes a rider aboard: it comes along when the cart moves. The cart's center
    /// of mass is kept where it was.
    /// </summary>
    public void Take(KwCartRider rider) {
        // Parenting a rider's colliders can move the body's computed center of mass, so it is
        // saved and put back.
        var com = body.centerOfMass;
        rider.transform.SetParent(transform, worldPositionStays: true);
        body.centerOfMass = com;
        // A rider already aboard is parented again but counted only once.
        if (riders.Contains(rider)) return;
        riders.Add(rider);
        Carried++;
    }

    /// <summary>
    /// Lets a rider go, putting it back on the world's level, and keeps the cart's
    /// center of mass where it was.
    /// </summary>
    public void Drop(KwCartRider rider) {
        // The rider stops being counted even when it's no longer parented here.
        Forget(rider);
        if (rider == null || rider.transform.parent != transform) return;
        var com = body.centerOfMass;
        rider.transform.SetParent(null, worldPositionStays: true);
        body.centerOfMass = com;
    }

    /// <summary>Stops counting a rider that's gone. Idempotent: a rider can go twice over.</summary>
    public void Forget(KwCartRider rider) { if (riders.Remove(rider)) Carried--; }

    /// <summary>Everything in the riders' boxes.</summary>
    public float Weight() {
        float weight = 0;
        foreach (var rider in riders) {
            var box = rider != null ? rider.Box : null;
            if (box != null && box.GetInventory() != null) weight += box.GetInventory().GetTotalWeight();
        }
        return weight;
    }

    /// <summary>
    /// Which slots the other riders aboard are using.
    /// </summary>
    public int Used(GameObject except) {
        // Each rider's Mask is a set of slot bits; the result ORs them together.
        int mask = 0;
        foreach (var rider in riders)
            if (rider != null && rider.gameObject != except) mask |= rider.Mask;
        return mask;
    }

    public void LetGo(bool destroyed) {
        if (destroyed) Destroyed(Id);
        // Leave may remove riders from the list, so a copy is walked. Carried stays right either
        // way, since only riders still listed are subtracted.
        foreach (var rider in riders.ToArray())
            if (rider != null) rider.Leave(destroyed);
        Carried -= riders.Count;
        riders.Clear();
    }

    void Update() {
        if (Time.time - looked < Again) return;
        looked = Time.time;
        var zdo = Zdo;
        // Only the owner assigns the id, and only once.
        if (zdo != null && zdo.IsOwner() && zdo.GetLong(KwCargoCart.IdHash, 0L) == 0)
            zdo.Set(KwCargoCart.IdHash, NewId());
        // The cart keeps checking every 2 seconds until it has an id.
        enabled = Id == 0;
    }

    static long NewId() {
        var id = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
        // 0 means "no id", so a zero from the Guid becomes 1.
        return id == 0 ? 1 : id;
    }
}
}
