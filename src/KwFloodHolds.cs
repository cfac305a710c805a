using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Broadside
{
  /// <summary>The bodies of water inside a hull, one per hold, worked out in the ship's own frame so
  /// a listing hull tilts each hold's surface.</summary>
  public sealed class KwFloodHolds
  {
    /// <summary>
    /// Volumes at or under this count as dry, which keeps rounding crumbs from drawing or flowing.
    /// </summary>
    public const float Dry = 0.0001f;
    /// <summary>
    /// The hull's fore-and-aft tilt is scaled down by this before it tilts the water, so pitch
    /// moves the level far less than roll.
    /// </summary>
    public const float Along = 0.2f;

    // The share of a hole's ideal outflow that actually passes through it.
    private const float LeakShare = 0.08f;

    // The least opening a bulkhead is rated at, so holds always seep into each other a little.
    private const float Seep = 0.003f;

    // The least pressure head the flow between two holds is worked out from.
    private const float Over = 0.02f;

    // Under this difference in level the flow between two holds eases off linearly, so it does not
    // overshoot as the levels meet.
    private const float Linear = 0.02f;
    // The level step used to measure a hold's surface area.
    private const float Probe = 0.01f;
    /// <summary>
    /// Only this share of the water that would bring two levels together is moved in a frame, so
    /// the levels close in without crossing.
    /// </summary>
    private const float Ease = 0.5f;
    /// <summary>
    /// The least surface area a hold is taken to have, which keeps the level cap in Pass from
    /// dividing by zero.
    /// </summary>
    private const float Least = 0.05f;

    // The hull's slices in order along it; each hold's slices are a contiguous run that starts
    // indexes, with one entry past the last hold.
    private readonly List<KwHullSlice> slices;
    private readonly int[] starts;
    private readonly float[] capacity;
    private readonly float[] volume;
    private readonly float[] level;
    private readonly float[] surface;

    public KwFloodHolds(List<KwHullSlice> slices, int[] starts, float top)
    {
      this.slices = slices;
      this.starts = starts;
      // The starts array holds one entry more than there are holds.
      var holds = starts.Length - 1;
      capacity = new float[holds];
      volume = new float[holds];
      level = new float[holds];
      surface = new float[holds];
      Areas = new float[slices.Count];
      Middles = new Vector2[slices.Count];
      for (var k = 0; k < holds; k++)
      {
        capacity[k] = KwFloodLevel.Capacity(slices, starts[k], Count(k));
        surface[k] = Least;
      }
      // Capacity is summed once, since the slices do not change after construction.
      Capacity = Sum(capacity);
      // One wall between each pair of neighbouring holds.
      walls = new KwFloodWall[Mathf.Max(0, holds - 1)];
      for (var k = 0; k + 1 < holds; k++) walls[k] = KwFloodWall.Before(slices, starts[k + 1], top);
    }

    public int Holds => capacity.Length;
    public float Capacity { get; }
    public float Total => Sum(volume);
    public Vector3 Up { get; private set; } = Vector3.up;
    // Each slice's wetted area and its centroid, settled in Resolve.
    public float[] Areas { get; }
    public Vector2[] Middles { get; }
    public List<KwHullSlice> Slices => slices;
    public bool Wet(int k)
    {
      return volume[k] > Dry;
    }
    public bool AnyWet => Total > Dry;
    public float VolumeOf(int k)
    {
      return volume[k];
    }
    public float CapacityOf(int k)
    {
      return capacity[k];
    }
    public float LevelOf(int k)
    {
      return level[k];
    }
    public int First(int k)
    {
      return starts[k];
    }
    public int Count(int k)
    {
      return starts[k + 1] - starts[k];
    }
    public float Aft(int k)
    {
      return KwBulkheads.Edge(slices, starts[k]);
    }
    public float Fore(int k)
    {
      return KwBulkheads.Edge(slices, starts[k + 1]);
    }
    /// <summary>Which hold a position along the hull falls in.</summary>
    public int At(float z)
    {
      // Bulkheads are assumed to rise in z; a position before the first one falls in hold 0.
      for (var k = 0; k + 1 < Holds; k++) if (z < Fore(k)) return k;
      return Holds - 1; // at or past the last bulkhead
    }
    /// <summary>Adds water to one hold, kept between empty and full.</summary>
    public void Add(int k, float water)
    {
      if (k < 0 || k >= Holds) return;
      volume[k] = Mathf.Clamp(volume[k] + water, 0f, capacity[k]);
    }

    /// <summary>How fast water passes through a hole, inward when positive, from the depth outside
    /// against the depth of the hold's water over the hole along the settled Up.</summary>
    public float Leak(KwHullHole hole, float outside, float g)
    {
      var k = At(hole.Place.z);
      // Only water standing above the hole pushes back; a dry hold or one whose level is under the
      // hole gives zero.
      var inside = Wet(k) ? Mathf.Max(0f, level[k] - Vector3.Dot(Up, hole.Place)) : 0f;
      var pressure = outside - inside;
      // A negative result drains the hold. Flow goes as the square root of the head: four times
      // the depth difference doubles it.
      return Mathf.Sign(pressure) * LeakShare * hole.Area * Mathf.Sqrt(2f * g * Mathf.Abs(pressure));
    }
    /// <summary>Passes water between neighbouring holds, then settles every hold's level under the
    /// hull's up, with its z component scaled down by Along.</summary>
    public void Resolve(Vector3 up, float dt, float g)
    {
      // Flow is worked out against last frame's levels and surfaces, before Settle moves them
      // under the new up.
      if (dt > 0f) Pass(dt, g);
      Up = new Vector3(up.x, up.y, Along * up.z).normalized;
      for (var k = 0; k < Holds; k++) Settle(k);
    }
    /// <summary>Fills or drains to a total, shared out between the holds as one level water would
    /// share it on an upright hull.</summary>
    public void Spread(float total)
    {
      total = Mathf.Clamp(total, 0f, Capacity);
      // The level is solved over all slices at once so the holds share one flat plane, then each
      // hold's share of it is measured.
      var level = KwFloodLevel.Solve(slices, Vector3.up, total);
      var shared = 0f;
      for (var k = 0; k < Holds; k++)
        shared += volume[k] = KwFloodLevel.Volume(slices, starts[k], Count(k), Vector3.up, level);
      // Rescaling makes the holds add up to the clamped total, since the bisected level is only
      // close; the clamp to capacity can leave them slightly under.
      for (var k = 0; k < Holds && shared > Dry; k++) volume[k] = Mathf.Min(volume[k] * total / shared, capacity[k]);
    }
    private void Settle(int k)
    {
      var first = starts[k];
      var count = Count(k);
      if (!Wet(k))
      {
        System.Array.Clear(Areas, first, count);
        surface[k] = Least;
        return;
      }
      level[k] = KwFloodLevel.Solve(slices, first, count, Up, volume[k]);
      KwFloodLevel.Shares(slices, first, count, Up, level[k], Areas, Middles);
      // The hold's surface area: how much water raising the level by Probe takes, per metre.
      var raised = KwFloodLevel.Volume(slices, first, count, Up, level[k] + Probe);
      surface[k] = Mathf.Max(Least, (raised - volume[k]) / Probe);
    }

    private readonly KwFloodWall[] walls;

    /// <summary>Each pair of neighbouring holds trades water through the wall between them, from
    /// the higher side to the lower, never more than would bring the two levels past each other.</summary>
    private void Pass(float dt, float g)
    {
      for (var k = 0; k + 1 < Holds; k++)
      {
        var above = Height(k, k);
        var below = Height(k, k + 1);
        var difference = Mathf.Abs(above - below);
        if (difference <= 0f) continue;
        // The wall's opening up to the higher level, driven by the difference in level.
        var donor = above > below ? k : k + 1;
        // With k and k + 1 as the only choices, this gives whichever one is not the donor.
        var taker = 2 * k + 1 - donor;
        var opening = walls[k].Opening(Mathf.Max(above, below), Seep, Over);
        var flow = opening * Mathf.Sqrt(2f * g * Mathf.Max(difference, Over));
        // Near equal levels the flow eases off linearly.
        var through = difference < Linear ? difference / Linear : 1f;
        // The water that would bring both levels level: moving V lowers one by V/A1 and raises the
        // other by V/A2. With 2 and 6 square metres and 0.4 m apart, that is 0.4 / (0.5 + 0.167) =
        // 0.6 cubic metres.
        var cap = difference / (1f / surface[donor] + 1f / surface[taker]);
        var water = Mathf.Min(flow * through * dt, Mathf.Min(Ease * cap, volume[donor]));
        volume[donor] -= water;
        // Water beyond the taker's capacity is lost rather than sent back.
        volume[taker] = Mathf.Min(volume[taker] + water, capacity[taker]);
      }
    }

    /// <summary>How high a hold's water stands over the foot of wall b, or zero when it is dry.</summary>
    private float Height(int b, int k)
    {
      if (!Wet(k)) return 0f;
      // The wall's foot is measured along the same up the levels were solved under.
      return Mathf.Max(0f, level[k] - (Up.y * walls[b].Foot + Up.z * walls[b].Z));
    }

    private static float Sum(float[] values)
    {
      var total = 0f;
      foreach (var v in values) total += v;
      return total;
    }

    private static readonly CultureInfo Plain = CultureInfo.InvariantCulture;
    public string Text()
    {
      var text = new StringBuilder();
      // Invariant culture keeps the decimal point a dot, so the commas only ever separate holds.
      for (var k = 0; k < Holds; k++) text.Append(k > 0 ? "," : "").Append(volume[k].ToString("0.###", Plain));
      return text.ToString();
    }
    public bool Read(string text)
    {
      var parts = (text ?? "").Split(',');
      // A string saved for a different number of holds is refused whole, and no volume is changed
      // unless every part parses.
      if (parts.Length != Holds) return false;
      var values = new float[Holds];
      for (var k = 0; k < Holds; k++) if (!float.TryParse(parts[k], NumberStyles.Float, Plain, out values[k])) return false;
      for (var k = 0; k < Holds; k++) volume[k] = Mathf.Clamp(values[k], 0f, capacity[k]);
      return true;
    }
  }
}
