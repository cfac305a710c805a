/*
 * Builds the keel piece from a parsed spec and reads back the body a laid keel was made with.
 * Custom turns a spec into a stern-post position, joint and foot positions, and passes them to
 * Build. Build makes the piece definition with its two stations, its snap points and a deferred
 * Shape callback. Shape later sweeps the keel as straight box segments that follow the rise
 * function, then adds the post. KwKeelBody carries the thickness, and KwKeelLine carries the rise
 * as a function clamped to the keel's length.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public static class KwKeel
{
  /// <summary>
  /// Fallback body for BodyOf, with a half width of 0.15 and a depth of 0.35, so its PostDepth
  /// works out to the 0.3 of PostDepth below.
  /// </summary>
  public static readonly KwKeelBody Standard = new(HalfWidth, Depth);

  public const float Depth = 0.35f;

  public const float HalfWidth = 0.15f;
  public const float PostDepth = 0.3f;
  public const float PostHalf = 0.2f;

  public const float PostAbove = 3f;

  public const string MadeName = "KW_gen_keel";

  //How far along the line the post's own depth clears the end, clamped to the line
  public static float PostFace(float length, float postDepth = PostDepth) => Mathf.Clamp01(1f - postDepth / length);

  /// <summary>
  /// Example: a rise of 1 and a post height of 3 give 1 + 3 - 0.15 = 3.85.
  /// </summary>
  public static float PostTop(float rise, float postAbove) => rise + postAbove - HalfWidth;

  /// <summary>
  /// Raises the fraction to a power set by the curve: Flat 2, Oval 5.5, and any other value 2.5. At
  /// t = 0.5 these give 0.25, about 0.022 and about 0.177, so Oval stays low longest.
  /// </summary>
  public static float Curve(KwKeelCurve curve, float t)
  {
    //t is already a fraction of the keel's length, so ease-in on that fraction is the same on a short keel and a long one
    float x = t;
    float power;
    switch (curve)
    {
      case KwKeelCurve.Flat: power = 2f; break;
      case KwKeelCurve.Oval: power = 5.5f; break;
      default: power = 2.5f; break;
    }
    return Mathf.Pow(x, power);
  }

  //A keel the way it was laid, or the standard body when it cannot be read
  public static KwKeelBody BodyOf(Piece piece)
  {
    // The ZDO is only looked up on this mod's keel, and a missing ZNetView or ZDO leaves it null.
    ZDO zdo = IsKeel(piece) ? piece.GetComponent<ZNetView>()?.GetZDO() : null;
    // The saved "kw_span" text must parse as a spec; otherwise, and for a null ZDO, the standard
    // body comes back.
    return zdo != null && KwKeelSpec.TryParse(zdo.GetString("kw_span", ""), out KwKeelSpec spec) ? spec.Body : Standard;
  }

  //Has to be this mod's keel piece, not just one called keel
  public static bool IsKeel(Piece piece) => Utils.GetPrefabName(piece.gameObject) == MadeName;

  public static KwDef Custom(KwKeelSpec spec)
  {
    float length = spec.Length;
    float postHalf = spec.Body.PostDepth / 2f;
    // A level keel without a post gets joint snaps at both ends; any other keel gets one at 0,
    // since new float[1] holds a single zero.
    bool through = spec.Rise < 0.01f && !spec.Post;
    // The post centre sits half its depth past the end on a flat keel and half its depth inside
    // otherwise. Example: length 10 and depth 0.35 give PostDepth 0.3, so 10.15 when flat and 9.85
    // when curved.
    float? sternN = spec.Post ? (length + (spec.Flat ? postHalf : -postHalf)) : null;
    KwDef d = Build(new KwKeelLine(length, spec.RiseAt, sternN, spec.PostAbove, spec.Body), through ? new[] { 0f, length } : new float[1], Feet(spec));
    // The rudder snap goes on the post's aft face at the keel's underside: 10.3 flat or 10.0
    // curved in that example.
    if (sternN != null)
      d.Snaps.Add(("Rudder", new Vector3(sternN.Value + postHalf, 0f, spec.RiseAt(length) - spec.Body.Depth)));
    return d;
  }

  /// <summary>
  /// Checks each whole metre from 0 to the length for a rise under 0.02. The 0.01 slack lets a
  /// length of 4.995 reach n = 5, which Min pulls back to 4.995.
  /// </summary>
  static float[] Feet(KwKeelSpec spec)
  {
    List<float> feet = new();
    for (float n = 0; n <= spec.Length + 0.01f; ++n)
      if (spec.RiseAt(n) < 0.02f)
        feet.Add(Mathf.Min(n, spec.Length));
    return feet.ToArray();
  }

  static KwDef Build(KwKeelLine line, float[] joints, float[] feet)
  {
    KwDef d = new(MadeName, "Keel", "keel") { Wood = true };
    // The pivot is set at the keel's underside, one depth below the line.
    d.Pivot = new Vector2(0f, -line.Body.Depth);
    d.Stations = new List<Station> { new(0f, new[] { Vector2.zero }), new(line.Length, new[] { Vector2.zero }) };
    d.Shape = b => Shape(b, line);
    foreach (float joint in joints)
      d.Snaps.Add(("Keel joint", new Vector3(joint, 0f, line.Rise(joint))));
    // Foot snaps sit on the underside, and the top snaps below them fall on every whole metre
    // along the top of the line.
    foreach (float foot in feet)
      d.Snaps.Add(("Keel foot", new Vector3(foot, 0f, line.Rise(foot) - line.Body.Depth)));
    for (float n = 0; n <= line.Length + 0.01f; ++n)
      d.Snaps.Add(("Keel top", new Vector3(n, 0f, line.Rise(n))));
    if (line.Post != null)
      d.Snaps.Add(("Post top", new Vector3(line.Post.Value, 0f, line.RiseAt(line.Post.Value) + line.PostAbove)));
    return d;
  }

  //Four at least, more as the keel grows
  public static int Segments(float length) => Mathf.Max(4, Mathf.CeilToInt(length / 0.4f));

  static void Shape(MeshBuilder b, KwKeelLine line)
  {
    int parts = Segments(line.Length);
    for (int i = 0; i < parts; ++i)
    {
      float from = line.Length * i / parts;
      float to = line.Length * (i + 1) / parts;
      float z0 = line.Rise(from);
      float z1 = line.Rise(to);
      // Each segment is a straight box between the rise at its two ends, so the curve is drawn as
      // a chain of straight pieces.
      Solid.Hexa(b, Ring(from, to, z0, z1, line.Body), KwKeelUv.Keel(line.Body.Depth));
    }
    if (line.Post != null)
      Post(b, line);
  }

  /// <summary>
  /// The post is a box from tail to head along the keel, 2 × PostHalf wide. Its bottom follows the
  /// keel's underside at each face, and its top is level. RiseAt clamps positions past the end, and
  /// the UV choice depends on whether the post stands in the forward half.
  /// </summary>
  static void Post(MeshBuilder b, KwKeelLine line)
  {
    float x = line.Post.Value;
    float half = line.Body.PostHalf;
    float depth = line.Body.Depth;
    float tail = x - line.Body.PostDepth / 2f;
    float head = x + line.Body.PostDepth / 2f;
    float top = line.RiseAt(x) + line.PostAbove;
    float rearZ = line.RiseAt(tail) - depth;
    float frontZ = line.RiseAt(head) - depth;
    Solid.Hexa(b, new[]
    {
      new Vector3(tail, -half, rearZ), new Vector3(head, -half, frontZ), new Vector3(head, half, frontZ), new Vector3(tail, half, rearZ),
      new Vector3(tail, -half, top), new Vector3(head, -half, top), new Vector3(head, half, top), new Vector3(tail, half, top),
    }, KwKeelUv.Post(x > line.Length / 2, line.Body.PostDepth));
  }

  /// <summary>
  /// Eight corners: the four bottom ones one depth below the line, then the matching four on the
  /// line.
  /// </summary>
  static Vector3[] Ring(float x0, float x1, float z0, float z1, KwKeelBody body)
  {
    float half = body.Half;
    float depth = body.Depth;
    return new[]
    {
      new Vector3(x0, -half, z0 - depth), new Vector3(x1, -half, z1 - depth), new Vector3(x1, half, z1 - depth), new Vector3(x0, half, z0 - depth),
      new Vector3(x0, -half, z0), new Vector3(x1, -half, z1), new Vector3(x1, half, z1), new Vector3(x0, half, z0),
    };
  }
}

//A keel's thickness across and down, with the allowed range of each
public readonly struct KwKeelBody
{
  /// <summary>
  /// These bound the full width (twice Half) and the depth; KwKeelEdit checks against them.
  /// </summary>
  public const float MinWidth = 0.1f;
  public const float MaxWidth = 0.6f;
  public const float MinDepth = 0.1f;
  public const float MaxDepth = 0.8f;

  public KwKeelBody(float half, float depth)
  {
    Half = half;
    Depth = depth;
  }

  /// <summary>
  /// Example: a half of 0.15 gives max(0.2, 0.19) = 0.2; a half of 0.05 gives max(0.067, 0.09) =
  /// 0.09.
  /// </summary>
  public float PostHalf => Mathf.Max(Half * 4f / 3f, Half + 0.04f);

  /// <summary>
  /// A depth of 0.35 gives 0.3.
  /// </summary>
  public float PostDepth => Depth * 6f / 7f;

  public float Half { get; }
  public float Depth { get; }
}

//A keel's line: the rise along it, its length, where its post stands and how thick it is
public sealed class KwKeelLine
{
  public KwKeelLine(float length, Func<float, float> rise, float? post, float postAbove, KwKeelBody body)
  {
    Length = length;
    Rise = rise;
    Post = post;
    PostAbove = postAbove;
    Body = body;
  }

  public float Length { get; }
  public Func<float, float> Rise { get; }
  public float? Post { get; }
  public float PostAbove { get; }
  public KwKeelBody Body { get; }

  /// <summary>
  /// Positions before 0 or past the end read the end values; Rise itself is called without a clamp.
  /// </summary>
  public float RiseAt(float x) => Rise(Mathf.Clamp(x, 0, Length));
}
