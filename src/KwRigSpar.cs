using UnityEngine;

namespace Broadside
{
  /**
   * A spar's straight run in the rig's own frame: the part a cut falls on, a
   * cone of cross-sections along it, and the angles a ball's way meets
   * them by.
   */
  public readonly struct KwRigSpar
  {
    public KwRigSpar(
      int part, Vector3 a, Vector3 c, float r0, float r1, float rMid = 0f,
      int sides = 8)
    {
      Part = part;
      A = a;
      C = c;
      R0 = r0;
      R1 = r1;
      RMid = rMid;
      Sides = sides;
    }

    public int Part { get; }
    public Vector3 A { get; }
    public Vector3 C { get; }
    public float R0 { get; }
    public float R1 { get; }
    public float RMid { get; }
    public int Sides { get; }

    /// <summary>
    /// Negative, so it never clashes with a sail index or with Boom or Gaff.
    /// </summary>
    public const int Column = -1;

    /** Part numbers of a boom and a gaff */
    public const int Boom = 100;
    public const int Gaff = 200;

    public float Length
    {
      get { return (C - A).magnitude; }
    }

    public Vector3 Axis
    {
      get
      {
        return Length > 1e-5f ? (C - A) / Length : Vector3.forward;
      }
    }

    /** Widths taper from R0 to R1 along the run; a swelling width rises to RMid at the middle */
    public float Radius(float s)
    {
      var length = Length;
      if (RMid > 0f)
      {
        // A swelling spar runs from R0 at each end to RMid at the middle, and R1 is not used.
        return Mathf.Lerp(RMid, R0,
          Mathf.Abs(s - length / 2f) / Mathf.Max(length / 2f, 1e-4f));
      }
      return Mathf.Lerp(R0, R1, length > 0f ? s / length : 0f);
    }

    public Vector3 At(float s)
    {
      return A + Axis * s;
    }

    /** Two axes across the run, square to it and to each other */
    public (Vector3 Outward, Vector3 Tangent) Across
    {
      get
      {
        var axis = Axis;
        var outward = Vector3.Cross(axis,
          Mathf.Abs(axis.z) < 0.9f ? Vector3.forward : Vector3.right)
          .normalized;
        return (outward, Vector3.Cross(axis, outward));
      }
    }

    /** The direction across the run at this angle from Across.Outward */
    public Vector3 Out(float degrees)
    {
      var across = Across;
      var radians = degrees * Mathf.Deg2Rad;
      return across.Outward * Mathf.Cos(radians)
        + across.Tangent * Mathf.Sin(radians);
    }

    /** The angle of a heading across the run */
    public float AngleOf(Vector3 way)
    {
      var across = Across;
      return Mathf.Atan2(
        Vector3.Dot(way, across.Tangent), Vector3.Dot(way, across.Outward))
        * Mathf.Rad2Deg;
    }

    /** A kit point's place along this spar */
    public float Along(Vector3 kit)
    {
      return Vector3.Dot(kit - A, Axis);
    }

    /** Whether a point lies within the run's cone, give or take the margin */
    public bool Holds(Vector3 kit, float margin)
    {
      var along = Along(kit);
      var length = Length;
      if (along < -margin || along > length + margin)
      {
        return false;
      }
      return (kit - A - Axis * along).magnitude
        <= Radius(Mathf.Clamp(along, 0f, length)) + margin;
    }

    /**
     * Where a ball with this way meets the run: the place along it, the
     * heading across the run, and how far from the axis the line passes.
     */
    public (float Along, float Angle, float Corner) Shot(
      Vector3 point, Vector3 way)
    {
      var axis = Axis;
      var kit = point - A;
      // Along is clamped to the run, but across uses the unclamped place.
      var along = Mathf.Clamp(Vector3.Dot(kit, axis), 0f, Length);
      var across = kit - axis * Vector3.Dot(kit, axis);
      var heading = way - axis * Vector3.Dot(way, axis);
      // Less than 0.05 of the way across the run counts as travelling along it.
      if (heading.sqrMagnitude < 0.25f * 0.01f)
      {
        // Travelling along the run: no way across it to begin on
        return (along,
          across.sqrMagnitude > 1e-8f ? AngleOf(across) : 0f, 0f);
      }
      var travels = heading.normalized;
      var corner =
        (across - travels * Vector3.Dot(across, travels)).magnitude;
      // The angle points back toward where the ball came from.
      return (along, AngleOf(-travels), corner);
    }
  }
}
