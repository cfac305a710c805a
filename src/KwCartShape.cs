using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The bed a cart carries crates on: a floor of four cells, two across and
/// two along, measured from the cart's own colliders.
/// </summary>
public readonly struct KwCartShape(float minX, float maxX, float minZ, float maxZ, float floor)
{
    /// <summary>The bed when the casts find none: what the preset is modelled to.</summary>
    public static readonly KwCartShape Game = new(-0.703f, 0.703f, -0.9865f, 0.9525f, 0.5235f);

    /// <summary>
    /// Block sizes as (across, along) cells, smallest first, each with the
    /// cell masks it may take.
    /// </summary>
    public static readonly (int Across, int Along, int[] Masks)[] Shapes = [(1, 1, [1, 2, 4, 8]), (2, 1, [3, 12]), (1, 2, [5, 10]), (2, 2, [15])];

    /// <summary>Slack allowed over a block's size when fitting a crate to it.</summary>
    private const float Room = 0.02f;

    /// <summary>Height the floor is cast down from, and how far any cast reaches.</summary>
    private const float Over = 3f;

    /// <summary>
    /// How far a measured edge may be off the preset and still be trusted;
    /// past that the preset is used.
    /// </summary>
    private const float Hand = 0.25f;

    public readonly float MinX = minX, MaxX = maxX, MinZ = minZ, MaxZ = maxZ;

    public readonly float Floor = floor;

    /// <summary>How wide one cell is: half the floor, across or along.</summary>
    public float Cell(bool across) => across ? (MaxX - MinX) * 0.5f : (MaxZ - MinZ) * 0.5f;

    /// <summary>
    /// The turn a footprint fits a block at: 0 as it is, 90 turned, or -1
    /// where neither does.
    /// </summary>
    public float Fit(int across, int along, Vector2 half)
    {
        // With the preset a cell is 0.703 across by 0.9695 along, so one cell takes a footprint up
        // to 0.723 by 0.9895.
        var width = across * Cell(true) + Room;
        var length = along * Cell(false) + Room;

        // As it is comes first; turned a quarter only when that fails.
        if (2f * half.x <= width && 2f * half.y <= length) return 0f;
        if (2f * half.y <= width && 2f * half.x <= length) return 90f;

        return -1f;
    }

    /// <summary>The middle of a block of cells, in the cart's local space at the floor's height.</summary>
    public Vector3 Middle(int mask)
    {
        // Cell bits: 1 is low x, low z; 2 is high x, low z; 4 is low x, high z; 8 is high x, high
        // z.
        var minX = (mask & 5) == 0 ? 1 : 0;
        var maxX = (mask & 10) != 0 ? 1 : 0;
        var minZ = (mask & 3) == 0 ? 1 : 0;
        var maxZ = (mask & 12) != 0 ? 1 : 0;

        // Counted in half cells: mask 1 gives 0.5, mask 2 gives 1.5, mask 3 gives 1, the middle of
        // the floor.
        var width = Cell(true) * (minX + maxX + 1) * 0.5f;
        var length = Cell(false) * (minZ + maxZ + 1) * 0.5f;

        return new Vector3(MinX + width, Floor, MinZ + length);
    }

    /// <summary>
    /// Casts down onto the floor and out from just above it to each wall, over
    /// the cart's own colliders only. Falls back on the preset when a cast
    /// finds nothing or the reading is far off it.
    /// </summary>
    public static KwCartShape Measure(Transform cart, Rigidbody body)
    {
        var own = Solid(cart, body);

        var below = Cast(cart, own, new Vector3(0f, Over, 0f), Vector3.down);
        if (below == null) return Game;

        // Floor height is the cast start less the distance down to the first piece.
        var floor = Over - below.Value;
        // Walls are cast 0.15 above the floor so the floor itself is not struck.
        var flush = floor + 0.15f;

        var right = Cast(cart, own, new Vector3(0f, flush, 0f), Vector3.right);
        var left = Cast(cart, own, new Vector3(0f, flush, 0f), Vector3.left);
        var front = Cast(cart, own, new Vector3(0f, flush, 0f), Vector3.forward);
        var rear = Cast(cart, own, new Vector3(0f, flush, 0f), Vector3.back);

        if (right == null || left == null || front == null || rear == null) return Game;

        // Distances to the left and rear walls are turned into negative minimums.
        var shape = new KwCartShape(-left.Value, right.Value, -rear.Value, front.Value, floor);

        // Every edge and the floor must lie within 0.25 of the preset; otherwise the preset is
        // used whole.
        return shape.Near(Game) ? shape : Game;
    }

    /// <summary>Close enough to the preset that the cast saw this cart, and not another that happens to stand against it.</summary>
    private bool Near(KwCartShape other) => Mathf.Abs(MinX - other.MinX) < Hand && Mathf.Abs(MaxX - other.MaxX) < Hand && Mathf.Abs(MinZ - other.MinZ) < Hand && Mathf.Abs(MaxZ - other.MaxZ) < Hand && Mathf.Abs(Floor - other.Floor) < Hand;

    private static List<Collider> Solid(Transform cart, Rigidbody body)
    {
        var own = new List<Collider>();

        foreach (var bit in cart.GetComponentsInChildren<Collider>())
        {
            // Only enabled, solid pieces on the cart's own body; anything else near the cart is
            // never cast against.
            if (bit.isTrigger || !bit.enabled || bit.attachedRigidbody != body) continue;

            // The cart's store is no part of the bed.
            if (bit.GetComponent<Container>() != null) continue;

            own.Add(bit);
        }

        return own;
    }

    /// <summary>The nearest landing along a ray from a point in the cart's space, among the cart's own pieces.</summary>
    private static float? Cast(Transform cart, List<Collider> own, Vector3 from, Vector3 way)
    {
        // The start point and direction are given in the cart's space and turned into world space
        // here.
        var ray = new Ray(cart.TransformPoint(from), cart.TransformDirection(way));
        float? first = null;

        foreach (var bit in own)
            if (bit.Raycast(ray, out var hit, Over) && (first == null || hit.distance < first.Value)) first = hit.distance;

        return first;
    }
}
