using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  // The cloth's hang as a catenary, and the bars and ropes around it.
  //
  // Everything here is in kit space, x through the ends, y to port, z up.
  public sealed class KwHammockSling {
    static readonly float[] Ends = { -1f, 1f };
    readonly float scale;

    public KwHammockSling(KwHammockSpec spec) {
      Spec = spec;
      Length = spec.Cloth;
      // This is the catenary scale whose drop over half the cloth is Sag, 0.15.
      scale = Catenary(Length * 0.5f, KwHammockShape.Sag);
      Middle = spec.Middle;
      var along = KwMesh.ToUnity(spec.B.Rope - spec.A.Rope);
      // A zero-length rope line leaves Rest as identity.
      Rest = along.sqrMagnitude > 1e-6f
        ? Quaternion.FromToRotation(Vector3.forward, along.normalized)
        : Quaternion.identity;
    }

    public KwHammockSpec Spec { get; }
    public float Length { get; }
    public Vector3 Middle { get; }
    public Quaternion Rest { get; }
    public Vector3 In(Vector3 kit)
      => KwHammockShape.Kit(Quaternion.Inverse(Rest) * KwMesh.ToUnity(kit - Middle));

    // A point of the cloth, s along and w across it: it sags towards the
    // middle and curls up towards its edges.
    public Vector3 ClothPoint(float s, float w) {
      var dip = Dip(s);
      // out2 runs from -1 to 1 across the cloth. At mid-length the edges rise Curl, 0.09, over the
      // centre line.
      var out2 = 2f * w / KwHammockShape.Width;
      return new Vector3(s, w,
        Spec.Bars - KwHammockShape.Sag * dip + KwHammockShape.Curl * dip * out2 * out2);
    }

    // Both bars, straight across at the bars' height.
    public IEnumerable<(Vector3 a, Vector3 b)> Bars() {
      foreach (var end in Ends)
        yield return (
          new Vector3(end * Length * 0.5f, -KwHammockShape.Bar, Spec.Bars),
          new Vector3(end * Length * 0.5f, KwHammockShape.Bar, Spec.Bars));
    }

    // Two ropes from each end's rope point to either side of its bar.
    public IEnumerable<(Vector3 a, Vector3 b)> Ropes() {
      foreach (var end in Ends) {
        var hook = end < 0 ? Spec.A.Rope : Spec.B.Rope;
        foreach (var across in Ends)
          yield return (hook, new Vector3(end * Length * 0.5f,
            across * 0.425f, Spec.Bars + 0.02f));
      }
    }

    // Where a sleeper lies: a little over the cloth's lowest point.
    public Vector3 Lying
      => new Vector3(0f, 0f, Spec.Bars - KwHammockShape.Sag + 0.08f);

    // Zero at the bars, one in the middle.
    float Dip(float s) {
      var half = Length * 0.5;
      var deep = Math.Cosh(half / scale);
      var shape = Math.Cosh(s / scale);
      // At s = ±half, shape equals deep and the result is 0. At s = 0, shape is 1 and the result
      // is 1.
      return Mathf.Clamp01((float)((deep - shape) / (deep - 1d)));
    }

    // The catenary's scale whose sag over this half-span is the given one,
    // found by halving.
    static float Catenary(float half, float sag) {
      var lo = 0.05f;
      var hi = 100f;
      for (var i = 0; i < 40; i++) {
        var d = 0.5f * (lo + hi);
        // Sag shrinks as d grows, so too much sag raises lo. Forty halvings of 0.05–100 leave a
        // gap of about 1e-10. A sag out of reach settles at an end of that range.
        if (d * (Math.Cosh(half / d) - 1) > sag) lo = d; else hi = d;
      }
      return 0.5f * (lo + hi);
    }
  }
}
