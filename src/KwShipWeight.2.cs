using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// What a hull weighs and where that weight sits. Mass is what the sea pushes
/// back against, so the waterline a ship floats at is this and her volume
/// together; the centre of mass is what turns that pressure into rolling. Both
/// come from the same submerged volume, because a hull is mostly air inside.
/// </summary>
public readonly struct KwShipWeight
{
  /// <summary>Fresh water, kilograms per cubic metre</summary>
  public const float Density = 1000f;

  /// <summary>The least mass a hull is given, in kilograms</summary>
  public const float Least = 100f;

  /// <summary>The share of the waterline's height the centre of mass sits at</summary>
  public const float Ballast = 0.35f;

  private KwShipWeight(float mass, Vector3 centre, float waterplane)
  { Mass = mass; Centre = centre; Waterplane = waterplane; }

  /// <summary>Kilograms, floored at <see cref="Least"/></summary>
  public float Mass { get; }

  /// <summary>Centre of mass, ship space: athwartships and fore and aft at the
  /// submerged volume's centre, and up at <see cref="Ballast"/> times the
  /// waterline.</summary>
  public Vector3 Centre { get; }

  /// <summary>Square metres at the waterline, however much of it is under</summary>
  public float Waterplane { get; }

  /// <summary>Just the mass, for a caller with no volume or trim to put around it</summary>
  public static float Sized(List<KwHullSlice> slices, KwBpHull hull)
    => Of(slices, KwShipTuning.Sizing(hull)).Mass;

  /// <param name="slices">The lofted hull, fore to aft</param>
  /// <param name="waterline">Ship space, and where the sea is taken to lie</param>
  public static KwShipWeight Of(List<KwHullSlice> slices, float waterline)
  {
    float submerged = 0f, moment = 0f, areaz = 0f, waterplane = 0f;
    foreach (KwHullSlice slice in slices)
    {
      // The wet area times the slice's length gives its submerged volume, and half gives the
      // area's centroid.
      float wet = KwSectionMath.Wet(slice.Shape, 0f, 1f, waterline, out Vector2 half) * slice.Length;
      submerged += wet;
      moment += wet * half.x;
      areaz += wet * slice.Z;
      // The waterplane counts each slice's full breadth, so it does not shrink with how much is
      // under.
      waterplane += slice.Breadth * slice.Length;
    }

    // Height follows the waterline rather than the submerged volume's own centre.
    Vector3 centre = new(0f, waterline * Ballast, 0f);
    // With no volume under, the centre stays on the centreline at the ballast height rather than
    // dividing by zero.
    if (submerged > 1e-6f) { centre.x = moment / submerged; centre.z = areaz / submerged; }
    // E.g. 0.02 m³ under gives 20 kg, which is floored to 100 kg.
    return new KwShipWeight(Mathf.Max(Least, Density * submerged), centre, waterplane);
  }
}
