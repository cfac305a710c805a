/*
 * Tracks seawater in a boat's holds and turns it into weight. On the owning peer, Step lets water
 * in through leaking holes and openings, re-levels the holds toward the current up direction every
 * tenth of a second, pushes each wet slice down, damages the hull once the deck stays under, and
 * writes per-hold volumes to the zdo. Other peers only read those volumes back in Update and
 * re-level them without spilling. Set builds the shared holds state, and the other entry points
 * return early until it has run.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

// Pays the boat's fitted holds in one buoyant column each.
public sealed class KwShipFlood : MonoBehaviour
{
    public const string Key = "kw_flood";
    public const string PartsKey = "kw_flood_parts";

    private const float Density = 1000f;
    private const float Lag = 1.2f;
    private const float Every = 0.1f;
    private const float Settle = 2f;
    private const float SinkShare = 0.2f;
    private const float NoWater = -1000f;
    private const float WriteEvery = 0.25f;

    private static readonly List<KwHullSlice> NoSlices = new();
    private static readonly List<KwHullHole> NoHoles = new();

    private ZNetView? view;
    private Rigidbody? body;
    private KwHullHoles? holes;
    private WearNTear? wear;
    private KwFloodHolds? holds;
    /// <summary>
    /// Water lookup caches for leaking holes; only the first 32 slots serve holes, so more holes
    /// than that are not sampled, and the last slot is kept for Sink's check at the deck.
    /// </summary>
    private readonly WaterVolume[] seas = new WaterVolume[33];
    private readonly WaterVolume[] openSeas = new WaterVolume[48];
    private float solvedAt;
    private float under;
    private float deck, middle;
    private float writtenAt = -99f, sunkAt = -99f;
    private float[] written = System.Array.Empty<float>();
    private string read = "";
    private float spread = -1f;
    private bool owned;
    private KwShipOpenings? openings;

    public KwFloodHolds? Holds => holds;
    public float Volume => holds?.Total ?? 0f;
    public float Capacity => holds?.Capacity ?? 0f;
    public float Share => Capacity > 0f ? Volume / Capacity : 0f;
    public bool Solved { get; private set; }
    public Vector3 Up => holds?.Up ?? Vector3.up;
    public List<KwHullSlice> Slices => holds?.Slices ?? NoSlices;

    public Vector3 Top => new(0f, deck, middle);

    public void Set(KwShipHydro hydro, KwHullHoles holes, KwBpHull hull)
    {
        view = GetComponent<ZNetView>();
        body = GetComponent<Rigidbody>();
        wear = GetComponent<WearNTear>();
        this.holes = holes;
        openings = GetComponent<KwShipOpenings>();
        holds = new KwFloodHolds(hydro.Slices, KwBulkheads.Starts(holes.Blueprint, hydro.Slices, hydro.Waterline), hydro.Waterline);
        written = new float[holds.Holds];
        // Without a recorded low deck, the top point of the last section profile stands in as deck
        // height.
        deck = hull.DeckLow < float.MaxValue ? hull.DeckLow : hull.Section[hull.Section.Length - 1].y;
        middle = hull.Origin.z;
        // Remember right after the forced read makes the first Write compare against the loaded
        // volumes rather than zeros, and Resolve with dt 0 snaps up straight to the water's up.
        Load(true);
        Remember();
        Resolve(0f, false);
    }

    private static readonly int hash = Key.GetStableHashCode();
    private static readonly int partsHash = PartsKey.GetStableHashCode();

    // Pull in only when another client owns the row, and only when it has really changed since
    // the last one read.
    private void Update()
    {
        if (view == null || !view.IsValid() || view.IsOwner()) return;
        // Cleared whenever another peer owns the row, so if ownership later comes here, Step
        // reloads the zdo before writing over it.
        owned = false;
        if (!KwShipBody.Drawn || Time.time - solvedAt < 0.2f) return;
        Load(false);
        Resolve(Time.time - solvedAt, false);
    }

    public void Step()
    {
        if (view == null || body == null || holds is null || !view.IsValid() || !view.IsOwner() || holds.Capacity <= 0f)
        {
            return;
        }
        if (!owned)
        {
            Load(true);
            Remember();
            owned = true;
            writtenAt = Time.time;
        }
        Inflow(Time.fixedDeltaTime);
        // Spill gets the full elapsed time, so inflow pending since the last solve is folded in at
        // once.
        if (Time.time - solvedAt >= Every) Resolve(Time.time - solvedAt, true);
        Press();
        Sink(Time.fixedDeltaTime);
        Write(false);
    }

    public void Bail(float water, int hold)
    {
        if (view == null || holds is null || !view.IsValid() || !view.IsOwner()) return;
        holds.Add(hold, -water);
        Write(true);
    }

    private void Load(bool force)
    {
        ZDO? z = view != null && view.IsValid() ? view.GetZDO() : null;
        if (holds is null || z is null) return;
        string parts = z.GetString(partsHash, "");
        // A parts string wins over the single total; the total only matters for rows without
        // parts.
        float total = parts.Length > 0 ? 0f : z.GetFloat(hash, 0f);
        // Skips a reload when nothing moved, e.g. parts empty and total still 3; if the total
        // becomes 5, the holds are refilled by spreading 5 across them.
        if (!force && parts == read && (parts.Length > 0 || total == spread)) return;
        read = parts;
        spread = total;
        if (!holds.Read(parts)) holds.Spread(z.GetFloat(hash, 0f));
    }

    // `dt` says how long the water has fallen in since it last drew: the owner folds its pending inflow in,
    // a client none.
    private void Resolve(float dt, bool spill)
    {
        Vector3 toWater = transform.InverseTransformDirection(Vector3.up);
        // Eases toward the real up with time constant Lag: after 0.1 s the holds turn about 1 -
        // exp(-0.1/1.2) ≈ 8% of the way.
        Vector3 up = dt > 0f ? Vector3.Slerp(holds!.Up, toWater, 1f - Mathf.Exp(-dt / Lag)).normalized : toWater;
        holds!.Resolve(up, spill ? dt : 0f, -Physics.gravity.y);
        solvedAt = Time.time;
        Solved = holds.AnyWet;
    }

    private void Press()
    {
        float g = -Physics.gravity.y;
        float[] flooded = holds!.Areas;
        Vector2[] middle = holds.Middles;
        List<KwHullSlice> slices = holds.Slices;
        for (int i = 0; i < flooded.Length && i < slices.Count; i++)
        {
            if (flooded[i] <= 0) continue;
            Vector3 at = transform.TransformPoint(new Vector3(middle[i].x, middle[i].y, slices[i].Z));
            // Weight of the flooded cross-section times slice length: 0.5 m² over 2 m at g 9.81
            // gives 1000 × 9.81 × 1 = 9810 N downward at the water's middle.
            body!.AddForceAtPosition(Vector3.down * (Density * g * flooded[i] * slices[i].Length), at);
        }
    }

    private void Inflow(float dt)
    {
        float g = -Physics.gravity.y;
        List<KwHullHole> leaking = holes != null ? holes.Leaking : NoHoles;
        // Stops one short of the array so the last cache stays free for Sink.
        for (int i = 0; i < leaking.Count && i < seas.Length - 1; i++) Through(leaking[i], ref seas[i], g, dt);
        List<KwHullHole> open = openings != null ? openings.Leaks : NoHoles;
        for (int i = 0; i < open.Count && i < openSeas.Length; i++) Through(open[i], ref openSeas[i], g, dt);
    }

    private void Through(KwHullHole hole, ref WaterVolume cache, float g, float dt)
    {
        Vector3 at = transform.TransformPoint(hole.Place);
        float level = Floating.GetWaterLevel(new Vector3(at.x, SeaLevel, at.z), ref cache);
        // Water reported below NoWater counts as none; head is clamped at 0 so a hole above the
        // sea lets nothing in.
        if (level >= NoWater) holds!.Add(holds.At(hole.Place.z), holds.Leak(hole, Mathf.Max(0f, level - at.y), g) * dt);
    }

    private void Sink(float dt)
    {
        // Only a boat at least half full can sink; below that, time under resets.
        if (wear == null || Share < 0.5f) { under = 0f; return; }
        Vector3 top = transform.TransformPoint(new Vector3(0f, deck, middle));
        under = Sea(seas.Length - 1, top) > top.y ? under + dt : 0f;
        if (under < Settle || Time.time - sunkAt < 1f) return;
        sunkAt = Time.time;
        // Damage is a share of current health, so it shrinks each time: 1000 health takes 200,
        // then 160 a second later.
        wear.ApplyDamage(wear.m_health * SinkShare, null);
    }

    // A burst of filling is kept off the wire until a quarter of a second goes by.
    private void Write(bool now)
    {
        if (!Changed() || (!now && Time.time - writtenAt < WriteEvery)) return;
        ZDO z = view!.GetZDO();
        string parts = holds!.Text();
        z.Set(partsHash, parts);
        z.Set(hash, holds.Total);
        // Marks this text as already read, so a later Load(false) of the same parts is skipped.
        read = parts;
        writtenAt = Time.time;
        Remember();
    }

    private bool Changed()
    {
        for (int i = 0; i < written.Length; i++)
        {
            float now = holds!.VolumeOf(i);
            // Threshold per hold is the larger of 0.01 and 0.4% of its capacity, so a 10-unit hold
            // must change by 0.04; a hold that just emptied counts regardless.
            if (Mathf.Abs(now - written[i]) >= Mathf.Max(0.01f, 0.004f * holds.CapacityOf(i)) || (now <= 0f && written[i] > 0f))
            {
                return true;
            }
        }
        return false;
    }

    private void Remember()
    {
        for (int i = 0; i < written.Length; i++) written[i] = holds!.VolumeOf(i);
    }

    /// <summary>
    /// Falls back to a height of 30 when no zone system is present.
    /// </summary>
    private static float SeaLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

    private float Sea(int i, Vector3 at) => Floating.GetWaterLevel(new Vector3(at.x, SeaLevel, at.z), ref seas[i]);
}
