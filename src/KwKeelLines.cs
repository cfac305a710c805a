using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  // Where each keel curve is, so the pieces standing beside a keel can follow
  // it. A hull with no keel reads as empty.
  public sealed class KwKeelLines {
    readonly List<(Vector3 foot, Vector3 along, KwKeelSpec keel)> keels = new();

    // How close a foot must be to the curve to count as standing on it.
    const float Beside = 0.10f;

    // This far past either end is still on the keel.
    const float Past = 0.05f;

    // How far to the side of the keel line a point may lie and still be over it.
    const float Off = 0.10f;

    public void Add(Vector3 position, Quaternion rotation, string saved) {
      // Only the flat heading counts; a rotation pointing straight up or down leaves no heading,
      // and that keel is dropped along with any whose saved text does not parse.
      Vector3 along = rotation * Vector3.forward; along.y = 0f;
      if (along.sqrMagnitude < 1e-6f || !KwKeelSpec.TryParse(saved, out KwKeelSpec keel)) return;
      // Lifted to the top of the keel's body.
      keels.Add((position + Vector3.up * keel.Body.Depth, along.normalized, keel));
    }

    // Every keel in a blueprint, as the erected kit will see it.
    public static KwKeelLines Of(KwBlueprint blueprint) {
      KwKeelLines lines = new();
      foreach (var p in blueprint.Pieces) if (p.Prefab == "KW_gen_keel") {
        lines.Add(p.Position, p.Rotation, KwShipParts.Saved(p));
      }
      return lines;
    }

    // Every loaded keel in the world, gathered once per frame.
    static KwKeelLines world; static int worldFrame = -1;
    /// <summary>
    /// Cached by frame number, so every call within one frame shares a single gather and a keel
    /// loaded mid-frame shows up only on the next frame.
    /// </summary>
    public static KwKeelLines World() {
      if (world != null && worldFrame == Time.frameCount) return world;
      world = new KwKeelLines();
      foreach (var gen in KwGenerated.LoadedKeels) {
        // Destroyed or unsynced keels are skipped; their ZNetView has no data to read the spec
        // from.
        ZNetView view = gen != null ? gen.GetComponent<ZNetView>() : null;
        if (view != null && view.IsValid()) {
          world.Add(gen.transform.position, gen.transform.rotation, view.GetZDO().GetString("kw_span"));
        }
      }
      worldFrame = Time.frameCount;
      return world;
    }

    // The curve under a point, where the keel passes beside it.
    public bool Under(Vector3 point, float near, out float line, out float level) {
      // When several keels pass beside the point, the one whose curve height is nearest to near
      // wins; false means no keel passes within Off to the side and Past beyond its ends.
      line = 0f; level = 0f; float gap = float.MaxValue;
      foreach (var k in keels) {
        Vector3 rel = point - k.foot; rel.y = 0f;
        float along = Vector3.Dot(rel, k.along);
        if (along < -Past || along > k.keel.Length + Past) continue;
        if ((rel - k.along * along).sqrMagnitude > Off * Off) continue;
        // Points in the Past margin beyond an end take the end's rise, so the curve is held flat
        // there instead of extrapolated.
        float at = k.foot.y + k.keel.RiseAt(Mathf.Clamp(along, 0f, k.keel.Length));
        if (Mathf.Abs(at - near) < gap) {
          gap = Mathf.Abs(at - near); line = at; level = k.foot.y;
        }
      }
      return gap < float.MaxValue;
    }

    // How far a foot must rise to stand on the curve it is beside, or none at
    // all.
    public float Climb(Vector3 foot) {
      // The climb is measured from the keel's top level, not from the foot, so a foot already on
      // the curve still gets the full rise at that spot.
      return Under(foot, foot.y, out float line, out float level) && Mathf.Abs(line - foot.y) <= Beside ? line - level : 0f;
    }

    // The seat of a one-ended span standing on a keel curve, with its profile
    // along the curve when it is rib-ended.
    public KwSeat Seat(Vector3 origin, Vector3 forward, KwSpan span) {
      // Two-ended spans, and feet further than Beside from the curve, get no seat at all.
      if (span.TwoEnded || !Under(origin, origin.y, out float line, out float level) || Mathf.Abs(line - origin.y) > Beside) return null;
      forward.y = 0f;
      return new KwSeat(level - origin.y, span.RibEnded ? Profile(origin, forward.normalized, span.Length) : null);
    }

    // The curve along the span, sampled at the keel's segments and the span's
    // own ends.
    List<Vector2> Profile(Vector3 origin, Vector3 forward, float length) {
      List<float> xs = Corners(origin, forward, length);
      // The span's own ends are always sampled, even when no keel bend falls inside it.
      xs.Add(0f); xs.Add(length); xs.Sort();
      List<Vector2> seat = new();
      foreach (float x in xs) {
        if (!Under(origin + forward * x, origin.y, out float line, out _)) continue;
        // Samples closer than 0.005 along the span are merged, so a bend that lands on an end adds
        // no duplicate point.
        if (seat.Count == 0 || x - seat[seat.Count - 1].x > 0.005f) seat.Add(new Vector2(x, line - origin.y));
      }
      return KwSeat.Thin(seat);
    }

    // The keel's bends, along the span, for the profile to follow.
    List<float> Corners(Vector3 origin, Vector3 forward, float length) {
      List<float> xs = new();
      foreach (var k in keels) {
        int n = KwKeel.Segments(k.keel.Length);
        for (int i = 0; i <= n; i++) {
          Vector3 point = k.foot + k.along * (k.keel.Length * i / n) - origin; point.y = 0f;
          float along = Vector3.Dot(point, forward);
          // Bends within 0.005 of either end are dropped here because the caller adds both ends
          // itself.
          if (along <= 0.005f || along >= length - 0.005f) continue;
          if ((point - forward * along).sqrMagnitude > Off * Off) continue;
          xs.Add(along);
        }
      }
      return xs;
    }
  }
}
