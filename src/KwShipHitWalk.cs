using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The walk along a shot's settled meets: each met kind's taker answers in
/// path order and spends the shot's remaining energy.
/// </summary>
public static class KwShipHitWalk
{
    /// <summary>
    /// Walk the meets in order; returns where the walk reached, the shot's
    /// remaining energy, and whether it was spent.
    /// </summary>
    public static (Vector3 At, float Left, bool Spent) Walk(
        List<KwShipHitMeet> path, Vector3 at, Vector3 way, float damage, float energy,
        HitData shot, Func<KwShipHit, float> take)
    {
        // Each meet sees only the energy left after the meets before it.
        float left = energy;
        Vector3 tail = at;
        for (int i = 0; i < path.Count; i++)
        {
            // Each meet gets its own clone of the shot so a taker that edits it cannot affect
            // later meets; only index 0 counts as the entry.
            var hit = new KwShipHit(path[i], way, damage, left, i == 0, shot.Clone());
            // The take is clamped to what is left, so a taker can never raise the energy or drive
            // it below zero.
            left -= Mathf.Clamp(take(hit), 0f, left);
            tail = path[i].Point;
            // Below 0.01 the shot counts as spent and the walk stops at this meet, so later parts
            // take nothing.
            if (left <= 0.01f) return (tail, 0f, true);
        }
        return (tail, left, false);
    }
}
