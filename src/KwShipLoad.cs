using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

// What the ship can carry and what a load costs in speed: the most the hull displaces up to a
// line below its deck, the drag multiple of a load against the unladen weight, and the weight
// of the carts aboard.

public static class KwShipLoad
{
    private const float Density = 1000f;
    private const float UnderDeck = 0.05f;
    private const float Sheer = 0.85f;
    private const float MaskReach = 0.5f;
    public const float DragPerWeight = 1f;
    public const float MostDrag = 4f;

    // The highest line the water may reach: just under the lowest deck (or a share of the depth
    // when there is no deck), but no more than `MaskReach` over the waterline and never below it.
    public static float Line(KwBpHull hull, float waterline)
    {
        // A `DeckLow` of 100000 or more means no deck, so 0.85 of the depth is used instead.
        float low = hull.DeckLow < 100000f ? hull.DeckLow - UnderDeck : Sheer * hull.Depth;
        // The line is at least the waterline, so with the deck at or below the water it is the
        // waterline itself.
        return Mathf.Max(waterline, Mathf.Min(low, waterline + MaskReach));
    }

    // The most the hull can carry: the water displaced by every slice up to `Line`, less the
    // unladen weight, never below zero.
    public static float Most(List<KwHullSlice> slices, KwBpHull hull, float waterline, float unladen)
    {
        float deck = Line(hull, waterline);
        float area = 0f;
        // Each slice's wet area up to the line times its length gives volume; times 1000 it is
        // mass of water.
        foreach (KwHullSlice slice in slices) area += KwSectionMath.Wet(slice.Shape, 0f, 1f, deck, out _) * slice.Length;
        return Mathf.Max(0f, Density * area - unladen);
    }

    // The resistance multiple the load costs: one plus the load over the unladen weight, so three
    // at a load of twice the unladen weight, and never more than `MostDrag`.
    public static float Drag(float load, float unladen)
        => Mathf.Min(1f + DragPerWeight * Mathf.Max(0f, load) / Mathf.Max(unladen, 1f), MostDrag);

    // What the carts aboard weigh: each one's base mass plus its contents, scaled by the cart's
    // item weight factor. A cart without a container is skipped.
    public static float Carts(Transform ship, KwBpHull hull)
    {
        float weight = 0f;
        foreach (Vagon vagon in Vagon.m_instances)
        {
            if (vagon == null || vagon.m_container == null || !Aboard(ship.InverseTransformPoint(vagon.transform.position), hull)) continue;
            Inventory inventory = vagon.m_container.GetInventory();
            // A missing inventory adds no contents, leaving the base mass.
            weight += vagon.m_baseMass + (inventory?.GetTotalWeight() ?? 0f) * vagon.m_itemWeightMassFactor;
        }
        return weight;
    }

    // A point in the ship's frame within its beam and length, from just below the keel to two
    // metres over its depth.
    public static bool Aboard(Vector3 at, KwBpHull hull)
        => Mathf.Abs(at.x) <= hull.Beam / 2f && Mathf.Abs(at.z) <= hull.Length / 2f &&
           at.y > -0.5f && at.y < hull.Depth + 2f;
}
