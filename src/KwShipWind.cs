using UnityEngine;

namespace Broadside;

/// <summary>A ship's own sail force in the wind she feels while moving.</summary>
/// <remarks>
/// <c>Ship.GetSailForce</c> takes one global wind. Here the wind seen is the
/// global wind less the ship's own velocity, and the force comes from
/// <see cref="KwRigDamageDrive"/> with the hull's <see cref="Mix"/>.
/// </remarks>
public sealed class KwShipWind : MonoBehaviour
{
  /// <summary>Seconds the velocity and the force take to follow a change</summary>
  private const float Smoothing = 1f;

  /// <summary>Metres a second, a ceiling on the measured speed, so a single bad
  /// frame cannot throw the velocity off</summary>
  private const float Fastest = 40f;

  private Vector3 last;
  private Vector3 velocity;
  private bool started;

  /// <summary>The ship's smoothed level velocity, measured from her position</summary>
  public Vector3 Velocity => velocity;

  /// <summary>The wind the ship feels right now</summary>
  public KwApparentWind Now(Vector3 forward) => Air(velocity, forward);

  /// <summary>The apparent wind for a given velocity and heading: the global
  /// wind, or none when there is no environment</summary>
  public static KwApparentWind Air(Vector3 speed, Vector3 forward)
  {
    EnvMan env = EnvMan.instance;
    return new KwApparentWind(env != null ? env.GetWindDir() : Vector3.zero,
      env != null ? env.GetWindIntensity() : 0f, speed, forward);
  }

  private void Update()
  {
    float dt = Time.deltaTime;
    Vector3 at = transform.position;
    if (started && dt > 0f)
    {
      // Speed is from position change over the frame; a teleport of 10 m in 0.02 s is capped at 40
      // m/s, not 500.
      Vector3 speed = Vector3.ClampMagnitude((at - last) / dt, Fastest);
      // Vertical motion is dropped so bobbing on waves adds no wind.
      velocity = Vector3.Lerp(velocity, new Vector3(speed.x, 0f, speed.z),
        Mathf.Clamp01(dt / Smoothing));
    }
    // The first frame only records a position, since there is nothing yet to measure against.
    last = at;
    started = true;
  }

  /// <summary>The sail force for a frame, in place of
  /// <c>ship.GetSailForce(sailSize, dt)</c>: recomputed from the apparent wind each
  /// frame, then eased onto the ship's own <c>m_sailForce</c>. A ship without this
  /// component, or with no environment, keeps the game's own force.</summary>
  /// <returns>The same vector written to <c>ship.m_sailForce</c></returns>
  public static Vector3 Push(Ship ship, float sailSize, float dt)
  {
    KwShipWind instance = ship.GetComponent<KwShipWind>();
    if (instance == null || EnvMan.instance == null) return ship.GetSailForce(sailSize, dt);

    // This uses the body's velocity, not the smoothed Velocity, so the apparent wind here follows
    // the rigidbody directly.
    KwApparentWind wind = Air(ship.m_body.linearVelocity, ship.transform.forward);

    // A sail size short of whole counts as a damaged rig.
    bool lost = sailSize < 0.99f;
    Vector3 wanted = KwRigDamageDrive.Push(ship, instance.Mix, wind, lost)
      * (wind.Strength * ship.m_sailForceFactor * sailSize);
    // The game's own wind-change velocity is the damping state, so the easing carries on unbroken
    // when falling back to GetSailForce.
    ship.m_sailForce = Vector3.SmoothDamp(ship.m_sailForce, wanted,
      ref ship.m_windChangeVelocity, Smoothing, 99f, dt);
    return ship.m_sailForce;
  }

  /// <summary>How the rig's thrust reacts to the wind's bearing on this hull;
  /// nothing by default</summary>
  public KwSailMix Mix { get; set; } = KwSailMix.None;
}
