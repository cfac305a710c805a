/*
 * Holds the underwater flight tuning used by KwShotWater.
 */
using UnityEngine;

namespace Broadside;

public static class KwWaterFlight
{
    public const float Keep = 1f;
    public const float Drag = 0.46f;
    public const float Buoyancy = 0.13f;
    public const float Slow = 2f;
    public const float Deep = 3f;

    /// <summary>
    /// Speed kept over a stretch of path: from 1 to 2 gives e^-0.46, about 0.63. Distances below 1
    /// count as 1, so the first metre adds no drag.
    /// </summary>
    public static float Kept(float before, float after) =>
        Mathf.Exp(-Drag * (Mathf.Max(1f, after) - Mathf.Max(1f, before)));

    public static bool Done(float speed, float depth) => speed < Slow || depth > Deep;
}
