using UnityEngine;

namespace Broadside;

// Warps that let a moored ship drift a little way and then pull it back, with a share of the
// wind on it.
public static class KwMooring
{
    /// <summary>
    /// Within 3 units of level distance the warp is slack and gives no pull.
    /// </summary>
    public const float Slack = 3f;
    public const float Spring = 0.2f;
    public const float Drag = 1.2f;
    public const float Turn = 0.8f;
    public const float Windage = 0.25f;

    /// <summary>
    /// Level pull from the hawse toward the anchor, growing with the distance past the slack; e.g.
    /// 5 units apart gives 2 × 0.2 = 0.4 along the way.
    /// </summary>
    public static Vector3 Pull(Vector3 hawse, Vector3 anchor)
    {
        Vector3 away = new(anchor.x - hawse.x, 0f, anchor.z - hawse.z);
        float miss = away.magnitude;
        if (miss <= Slack)
        {
            return Vector3.zero;
        }
        return away * ((miss - Slack) * Spring / miss);
    }

    /// <summary>
    /// Share of speed kept after dt under a steady drag; e.g. rate 1.2 over 0.5 s keeps about 55%.
    /// </summary>
    public static float Kept(float rate, float dt)
    {
        return Mathf.Exp(-rate * dt);
    }

    public static Vector3 Wind(Vector3 way, float strength)
    {
        // Level only, with strength clamped to [0, 1] before the 0.25 share.
        return new Vector3(way.x, 0f, way.z) * (Mathf.Clamp01(strength) * Windage);
    }
}
