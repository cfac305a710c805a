/*
 * Holds a cabin's measurements as immutable values: hull stations, floor, top, reference height,
 * two end and two side limits, a seed and openings. It also turns them to and from a
 * pipe-separated text. Every public builder rebuilds from Asked and sends the new spec through
 * KwCabinFit.Of. Fit later records on that object the request it came from, the fitted notes and
 * any reason it could not be built. TryParse reads either the current or the older header layout
 * and caches results by text, so the same text returns the same instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Broadside {

  /// <summary>The interior of a ship you are standing in: its floor, a main wall per side, and a bulkhead at each end.
  /// <see cref="Asked"/> is what was asked for; this spec is what the hull allowed.</summary>
  public sealed class KwCabinSpec {
    // The old "castle" text is still accepted and read.
    public const string Tag = "cabin";
    /// <summary>
    /// Paired with Tag in the first two fields; Parse sends a text to ReadNew only when both match
    /// exactly.
    /// </summary>
    public const string Version = "c2";
    /// <summary>
    /// Texts headed with OldTag and OldVersion take the ReadOld path, which has a shorter field
    /// layout.
    /// </summary>
    const string OldTag = "castle";
    const string OldVersion = "c1";

    public const float MinHeight = 1.0f;
    public const float MaxHeight = 3.5f;
    public const float MaxInset = 6f;
    /// <summary>
    /// Cache size for read: when it holds this many texts and an unseen one arrives, the whole
    /// cache is cleared rather than one entry evicted.
    /// </summary>
    const int Kept = 64;
    /// <summary>
    /// Keyed by the raw text, with null read as empty; failed parses are stored as null, so a bad
    /// text is not parsed again until the cache clears.
    /// </summary>
    static readonly Dictionary<string, KwCabinSpec> read = new Dictionary<string, KwCabinSpec>();

    public KwCabinSpec(List<Station> stations, float floor, float top, float reference,
                       KwCabinEnd back, KwCabinEnd front, KwCabinSide left, KwCabinSide right, int seed) {
      Stations = stations; Floor = floor; Top = top; Ref = reference;
      // A new spec is its own request until Fit replaces Asked; ToString compares references
      // against this to choose which spec to write.
      Back = back; Front = front; Left = left; Right = right; Seed = seed; Asked = this;
    }

    /// <summary>The same spec with different openings.</summary>
    public KwCabinSpec Opened(List<KwOpening> openings) => KwCabinFit.Of(new KwCabinSpec(
      Asked.Stations, Asked.Floor, Asked.Top, Asked.Ref, Asked.Back, Asked.Front, Asked.Left, Asked.Right, Asked.Seed) { Openings = openings });

    /// <summary>What was asked, before the hull measured what could hold it.</summary>
    public KwCabinSpec Asked { get; private set; }
    /// <summary>Why this cabin could not be built as asked.</summary>
    public string Unbuilt { get; private set; }

    public List<Station> Stations { get; }                 // fore to aft: length and breadth
    public float Floor { get; }                            // deck at the waterline
    public float Top { get; }                              // ceiling at the head
    public float Ref { get; }                              // where the half-beam is measured
    public KwCabinEnd Back { get; }
    public KwCabinEnd Front { get; }
    public KwCabinSide Left { get; }
    public KwCabinSide Right { get; }
    public int Seed { get; }

    public IReadOnlyList<string> Fitted { get; private set; } = Array.Empty<string>();

    /// <summary>The openings, in the order the text gave them.</summary>
    public List<KwOpening> Openings { get; private set; } = new List<KwOpening>();
    /// <summary>
    /// Sections keeps X strictly increasing, so the last station is the farthest; e.g. stations at
    /// 0, 4 and 9.5 give a Length of 9.5.
    /// </summary>
    public float Length => Stations[Stations.Count - 1].X;
    public float Height => Top - Floor;

    /// <summary>
    /// With Length 10, a back inset of 1 and a front inset of 1.5, the cabin runs from X0 = 1 to X1
    /// = 8.5.
    /// </summary>
    public float X0 => Back.Inset;
    public float X1 => Length - Front.Inset;

    /// <summary>The asked spec with a new height and new insets for each wall.</summary>
    public KwCabinSpec With(float height, float back, float front, float left, float right) {
      // Built from Asked rather than this, so repeated edits start from the request and not from
      // limits already applied; the new Top is Floor plus height.
      var a = Asked;
      return KwCabinFit.Of(new KwCabinSpec(a.Stations, a.Floor, a.Floor + height, a.Ref,
        new KwCabinEnd(a.Back.Hull, back), new KwCabinEnd(a.Front.Hull, front),
        new KwCabinSide(a.Left.Base, left), new KwCabinSide(a.Right.Base, right),
        a.Seed) { Openings = a.Openings });
    }

    /// <summary>A spec over the given range of the hull with the given sizes.</summary>
    public static KwCabinSpec Over(KwCabinRange range, KwCabinSizes sizes, int seed, List<KwOpening> openings) =>
      KwCabinFit.Of(new KwCabinSpec(range.Stations, range.Floor, range.Floor + sizes.Height, range.Ref,
        new KwCabinEnd(range.BackHull, sizes.Back), new KwCabinEnd(range.FrontHull, sizes.Front),
        new KwCabinSide(range.LeftBase, sizes.Left), new KwCabinSide(range.RightBase, sizes.Right),
        seed) { Openings = openings });

    /// <summary>The asked spec with another seed.</summary>
    public KwCabinSpec Seeded(int seed) => KwCabinFit.Of(new KwCabinSpec(
      Asked.Stations, Asked.Floor, Asked.Top, Asked.Ref, Asked.Back, Asked.Front, Asked.Left, Asked.Right, seed) { Openings = Asked.Openings });

    /// <summary>This cabin with the limits it was given.</summary>
    internal KwCabinSpec Made(float top, KwCabinEnd back, KwCabinEnd front, KwCabinSide left, KwCabinSide right) =>
      new KwCabinSpec(Stations, Floor, top, Ref, back, front, left, right, Seed) { Openings = Openings };

    /// <summary>
    /// Returns this so KwCabinFit can hand back the same object after recording what it fitted.
    /// </summary>
    internal KwCabinSpec Fit(KwCabinSpec asked, List<string> fitted, string unbuilt) {
      Asked = asked; Fitted = fitted; Unbuilt = unbuilt;
      return this;
    }

    /// <summary>The same cabin in a scaled hull: widths by <paramref name="w"/> and <paramref name="s"/>, everything else by
    /// <paramref name="s"/>.</summary>
    public KwCabinSpec Reshaped(float w, float s) {
      // Example with w = 1.5 and s = 2: station X 4 becomes 8, and the half point (1.2, 0.5)
      // becomes (3.6, 1.0). Back and front openings run across the beam, so they are scaled by w
      // times s, while side openings are scaled by s. Hull kinds are integers and stay as they
      // are.
      var a = Asked;
      return KwCabinFit.Of(new KwCabinSpec(
        a.Stations.ConvertAll(st => new Station(st.X * s, Array.ConvertAll(st.Half, p => new Vector2(p.x * w * s, p.y * s)))),
        a.Floor * s, a.Top * s, a.Ref * s,
        new KwCabinEnd(a.Back.Hull, a.Back.Inset * s), new KwCabinEnd(a.Front.Hull, a.Front.Inset * s),
        new KwCabinSide(a.Left.Base * w * s, a.Left.Inset * w * s), new KwCabinSide(a.Right.Base * w * s, a.Right.Inset * w * s),
        a.Seed) { Openings = a.Openings.ConvertAll(o => o.Scaled(o.Wall == "back" || o.Wall == "front" ? w * s : s, s)) });
    }

    public override string ToString() {
      // A fitted spec writes its request, so the text keeps what was asked rather than what the
      // hull allowed.
      if (!ReferenceEquals(Asked, this)) return Asked.ToString();
      return Text();
    }

    string Text() {
      // Field order: tag, version, floor, top, ref, back, front, left, right, seed, then one field
      // per station; ReadNew reads these positions back.
      var t = new List<string> { Tag, Version, F(Floor), F(Top), F(Ref), End(Back), End(Front), Side(Left), Side(Right), Seed.ToString(CultureInfo.InvariantCulture) };
      // Example: a station at X 2.5 with half points (0, 1) and (0.8, 1.2) writes
      // "2.5:0,1;0.8,1.2".
      foreach (var s in Stations) t.Add(F(s.X) + ":" + string.Join(";", Array.ConvertAll(s.Half, p => F(p.x) + "," + F(p.y))));
      // The openings text is joined on separately, and Parse strips it off again with Strip before
      // splitting on the pipe.
      return KwOpeningText.Join(string.Join("|", t), KwOpeningText.Write(Openings));
    }
    /// <summary>
    /// Written as the hull kind in integer form, a comma, then the inset, for example "1,0.5".
    /// </summary>
    static string End(KwCabinEnd end) => end.Hull.ToString(CultureInfo.InvariantCulture) + "," + F(end.Inset);
    static string Side(KwCabinSide side) => F(side.Base) + "," + F(side.Inset);

    public static bool TryParse(string text, out KwCabinSpec spec) {
      var key = text ?? "";
      // The failed result is cached too, so spec is null and the method returns false for that
      // text until the cache is cleared.
      if (!read.TryGetValue(key, out spec)) { if (read.Count >= Kept) read.Clear(); read[key] = spec = Parse(key); }
      return spec != null;
    }

    static KwCabinSpec Parse(string text) {
      // Openings are removed first so the remaining fields line up with the fixed positions the
      // readers expect.
      var p = KwOpeningText.Strip(text, out var openings).Split('|');
      KwCabinSpec spec = null;
      // A header matching neither format makes the condition false and returns null. The station
      // count is checked only after a reader has succeeded, because the || short-circuits, so spec
      // is never null there.
      if (!(p.Length >= 2 && p[0] == Tag && p[1] == Version ? ReadNew(p, out spec)
           : p.Length >= 2 && p[0] == OldTag && p[1] == OldVersion && ReadOld(p, out spec)) || spec.Stations.Count < 2) return null;
      // Openings come only from the stripped text; a spec read without any gets whatever
      // KwOpeningText.Read returns for that.
      spec.Openings = KwOpeningText.Read(openings);
      // Parsed specs pass through the same fitter as built ones, so Unbuilt and Fitted are filled
      // in here too.
      return KwCabinFit.Of(spec);
    }

    static bool ReadNew(string[] p, out KwCabinSpec spec) {
      spec = null;
      // Twelve fields at least: ten fixed ones plus the two stations Sections requires. Any
      // unreadable field rejects the whole text.
      if (p.Length < 12 || !Num(p[2], out var floor) || !Num(p[3], out var top) || !Num(p[4], out var reference)
          || !EndOf(p[5], out var back) || !EndOf(p[6], out var front) || !SideOf(p[7], out var left) || !SideOf(p[8], out var right)
          || !int.TryParse(p[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seed) || !Sections(p, 10, out var stations)) return false;
      spec = new KwCabinSpec(stations, floor, top, reference, back, front, left, right, seed);
      return true;
    }
    static bool ReadOld(string[] p, out KwCabinSpec spec) {
      spec = null;
      // Old layout: floor, top, an unused number, a front flag, the seed, then stations from field
      // 7. That gives nine fields for two stations.
      if (p.Length < 9 || !Num(p[2], out var floor) || !Num(p[3], out var top) || !Num(p[4], out _)
          || !int.TryParse(p[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seed) || !Sections(p, 7, out var stations)) return false;
      // Only the exact text "1" gives front kind 2; any other flag gives kind 1.
      var at = new KwCabinEnd(p[5] == "1" ? 2 : 1, 0f);
      // The old text has no reference height, so the floor stands in as Ref; the back end and both
      // sides get zero kind, base and inset.
      spec = new KwCabinSpec(stations, floor, top, floor, new KwCabinEnd(0, 0f), at, new KwCabinSide(0f, 0f), new KwCabinSide(0f, 0f), seed);
      return true;
    }

    static bool EndOf(string text, out KwCabinEnd end) {
      end = default(KwCabinEnd);
      var a = text.Split(',');
      // The hull kind must lie from 0 to 2 inclusive; 3 or a negative value rejects the end.
      if (a.Length != 2 || !int.TryParse(a[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var kind) || kind < 0 || kind > 2 || !Num(a[1], out var inset)) return false;
      end = new KwCabinEnd(kind, inset);
      return true;
    }
    static bool SideOf(string text, out KwCabinSide side) {
      side = default(KwCabinSide);
      var a = text.Split(',');
      if (a.Length != 2 || !Num(a[0], out var basis) || !Num(a[1], out var inset)) return false;
      side = new KwCabinSide(basis, inset);
      return true;
    }

    static bool Sections(string[] p, int from, out List<Station> stations) {
      stations = new List<Station>();
      for (int i = from; i < p.Length; i++) {
        // A station whose X does not exceed the previous one, such as a repeat, rejects the whole
        // list.
        if (!Section(p[i], out var s) || (stations.Count > 0 && s.X <= stations[stations.Count - 1].X)) return false;
        stations.Add(s);
      }
      return stations.Count >= 2;
    }

    static bool Section(string text, out Station station) {
      station = default(Station);
      var a = text.Split(':');
      if (a.Length != 2 || !Num(a[0], out var x)) return false;
      var bits = a[1].Split(';');
      var half = new Vector2[bits.Length];
      for (int i = 0; i < bits.Length; i++) {
        var c = bits[i].Split(',');
        if (c.Length != 2 || !Num(c[0], out var y) || !Num(c[1], out var b)) return false;
        half[i] = new Vector2(y, b);
      }
      station = new Station(x, half);
      // Fewer than two half points makes the station invalid, even though every pair parsed.
      return half.Length >= 2;
    }

    /// <summary>
    /// At most three decimals in invariant culture: 1.23456 writes "1.235" and 2.0 writes "2", so a
    /// round trip drops anything finer.
    /// </summary>
    static string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// A parse that succeeds but yields NaN or an infinity still counts as a failure.
    /// </summary>
    static bool Num(string text, out float value) =>
      float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
  }
}
