using UnityEngine;

namespace Broadside;

/// The ship's speed over the water, eased so the readout does not jitter with the waves.
public sealed class KwSpeedometer
{
    private const float Ease = 0.3f;
    private bool sampled;

    /// Metres a second, level only.
    public float Speed { get; private set; }

    public void Sample(Ship ship)
    {
        Vector3 moving = ship != null && ship.m_body != null ? ship.m_body.linearVelocity : Vector3.zero;
        float now = new Vector2(moving.x, moving.z).magnitude;
        Speed = sampled ? Mathf.Lerp(Speed, now, Ease) : now;
        sampled = true;
    }

    public void Reset()
    {
        Speed = 0f;
        sampled = false;
    }
}
