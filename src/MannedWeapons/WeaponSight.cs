/*
 * Finds what the player's view points at for a manned weapon, by casting a ray from the camera
 * past the weapon's pivot and ignoring the weapon's own colliders. It also holds the small types
 * shared by the weapon code: the Sight result, the turning frame, and WeaponState, a snapshot of
 * networked weapon data with derived reload status.
 */
using UnityEngine;
namespace MannedWeapons;
internal static class WeaponSight
{
  private static readonly string[] Layers = new[]
  {
    "Default", "static_solid", "Default_small", "piece",
    "terrain", "vehicle", "character", "character_net", "character_ghost"
  };
  private readonly static RaycastHit[] hits = new RaycastHit[32];
  private static int mask;
  public static Sight Target(MannedWeapon weapon, WeaponArcs arcs, Vector3 eye, Vector3 ahead)
  {
    Vector3 pivot = weapon.AimPivot;
    // Starts the ray 1 unit beyond the pivot's depth along the view: a pivot 3 units ahead starts
    // it 4 units out, while a pivot 1 or more units behind the eye starts it at the eye.
    Vector3 from = eye + ahead * Mathf.Max(0f, Vector3.Dot(pivot - eye, ahead) + 1f);
    float distance = Nearest(weapon, from, ahead, arcs.Reach);
    Vector3 target = from + ahead * distance;
    bool hit = distance < arcs.Reach;
    if (arcs.StopAtSea && AtSea(from, ahead, ref target)) hit = true;
    return new Sight(target, hit, eye, ahead);
  }
  public static Sight Crosshair(MannedWeapon weapon, Player player)
  {
    Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : player.m_eye;
    return Target(weapon, weapon.Design.Aim, eye.position, eye.forward);
  }
  private static float Nearest(MannedWeapon weapon, Vector3 from, Vector3 ahead, float reach)
  {
    mask = mask != 0 ? mask : LayerMask.GetMask(Layers);
    // Results are not sorted by distance, and at most 32 hits fit the shared buffer, so the loop
    // keeps the nearest one that is not part of the weapon.
    int count = Physics.RaycastNonAlloc(from, ahead, hits, reach, mask);
    Rigidbody carrier = weapon.Carrier;
    float distance = reach;
    for (int i = 0; i < count; i++)
    {
      Collider hit = hits[i].collider;
      if (hits[i].distance >= distance || hit == null || Own(weapon, carrier, hit)) continue;
      distance = hits[i].distance;
    }
    return distance;
  }
  private static bool Own(MannedWeapon weapon, Rigidbody carrier, Collider hit)
  {
    return carrier != null && hit.attachedRigidbody == carrier || hit.transform.IsChildOf(weapon.transform);
  }
  private static bool AtSea(Vector3 from, Vector3 ahead, ref Vector3 target)
  {
    float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    if (ahead.y >= -0.01f || from.y <= water) return false;
    // Distance along the ray to the water plane: from a height of 40 with water at 30 and ahead.y
    // of -0.5 it is 20.
    float to = (water - from.y) / ahead.y;
    if (to >= (target - from).magnitude) return false;
    target = from + ahead * to;
    return true;
  }
}
public readonly struct Sight
{
  public Vector3 Point { get; }
  public bool Hit { get; }
  public Vector3 Eye { get; }
  public Vector3 Ahead { get; }
  public Sight(Vector3 point, bool hit, Vector3 eye, Vector3 ahead) { Point = point; Hit = hit; Eye = eye; Ahead = ahead; }
}
public sealed class WeaponFrame
{
  public Transform Yaw { get; }
  public Transform Pitch { get; }
  public Transform Stand { get; }
  public Transform GripLeft { get; }
  public Transform GripRight { get; }
  public WeaponFrame(Transform yaw, Transform pitch, Transform stand, Transform gripLeft = null, Transform gripRight = null)
  { Yaw = yaw; Pitch = pitch; Stand = stand; GripLeft = gripLeft; GripRight = gripRight; }
}
public readonly struct WeaponState
{
  public readonly long User;
  public readonly float Yaw, Pitch, StepTime, ShotAge;
  public readonly int Stage, Step, Shots;
  private readonly float[] steps;
  private WeaponState(ZDO zdo, WeaponDesign design)
  {
    WeaponKeys k = design.Keys;
    steps = design.Reload.Steps;
    User = zdo.GetLong(k.User);
    (float lay, float pitch) = RestLay.Lay(design);
    Yaw = zdo.GetFloat(k.Yaw, lay);
    Pitch = zdo.GetFloat(k.Pitch, pitch);
    Stage = zdo.GetInt(k.Stage);
    Step = zdo.GetInt(k.Step);
    StepTime = WeaponClock.Since(zdo.GetLong(k.StepAt));
    Shots = zdo.GetInt(k.Shots);
    ShotAge = WeaponClock.Since(zdo.GetLong(k.ShotAt));
  }
  public static WeaponState Read(ZDO zdo, WeaponDesign design) { return new WeaponState(zdo, design); }
  public int Steps { get { return steps.Length; } }
  /// <summary>
  /// With steps {1.5, 2}, Stage 1 and Step 2: at StepTime 1 the weapon is Busy and Settled is 1; at
  /// 2.5 Settled is 2 and Loaded is true before Tick writes it back.
  /// </summary>
  public int Settled { get { return Running && StepTime >= steps[Step - 1] ? Step : Stage; } }
  public bool Busy { get { return Running && StepTime < steps[Step - 1]; } }
  public bool Loaded { get { return Settled == steps.Length; } }
  /// <summary>
  /// A Step of 0 or beyond the step count means no step is running, and Settled falls back to
  /// Stage.
  /// </summary>
  private bool Running { get { return Step > 0 && Step <= steps.Length; } }
}
