using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  // One jib to cut: its tack on the spar, the stay's top above it, the level heading
  // the stay and the foot run back along, their lengths and their angles above the
  // horizontal.
  public sealed class KwJibCut {
    public KwJibCut(Vector3 tack, Vector3 stayTop, Vector3 forward,
                    float luff, float foot, float alpha, float beta, float cloth = 0f) {
      Tack = tack; StayTop = stayTop; Forward = forward;
      Luff = luff; Foot = foot; Alpha = alpha; Beta = beta; Cloth = cloth;
    }

    // The mean of the mast's first sail's width and height; 0 when it has none.
    public float Cloth { get; }

    public Vector3 Tack { get; }
    public Vector3 StayTop { get; }
    public Vector3 Forward { get; }
    public float Luff { get; }
    public float Foot { get; }

    // The stay's and the foot's angles above the horizontal, in radians.
    public float Alpha { get; }
    public float Beta { get; }

    /// <summary>
    /// Heading here lies in x and y with z up, not Unity's y-up frame.
    /// </summary>
    public float Yaw => Mathf.Atan2(Forward.y, Forward.x);

    // The two edges' directions: back along the heading, tipped up by their angles.
    public Vector3 StayDir => -Forward * Mathf.Cos(Alpha) + new Vector3(0f, 0f, Mathf.Sin(Alpha));
    public Vector3 FootDir => -Forward * Mathf.Cos(Beta) + new Vector3(0f, 0f, Mathf.Sin(Beta));

    public Vector3 Head => Tack + StayDir * Luff;
    public Vector3 Clew => Tack + FootDir * Foot;

    /// <summary>
    /// Triangle area from two sides and their included angle; foot 1, luff 2 at 30 degrees gives
    /// 0.5.
    /// </summary>
    public float Area => 0.5f * Foot * Luff * Mathf.Sin(Alpha - Beta);
  }

  // Fits the jibs a bowsprit carries to the stay it reaches: an outer jib from near
  // the spar's end to the stay's head, and with two jibs an inner one lower down.
  public static class KwJibPlan {
    private const float OuterLuff = 2f;
    private const float OuterFoot = 1.1f;
    private const float InnerLuff = 1.7f;
    private const float InnerFoot = 1f;
    private const float Highest = 0.9f;
    private const float Margin = 0.5f;
    private const float Clear = 0.9f;
    private const float InnerOut = 0.35f;
    private const float InnerHead = 0.8f;

    private static readonly float Rise = 0.17453292f;   // ten degrees
    private static readonly float Least = 0.2617994f;   // fifteen degrees

    public static List<KwJibCut> Of(KwBowsprit spec, KwJibStay stay) {
      List<KwJibCut> cuts = new List<KwJibCut>();
      // Zero or negative jib counts cut nothing, and the stay is not read.
      if (spec.Jibs <= 0) return cuts;

      float length = spec.Length;
      // Outer tack sits 15 centimetres in from the spar's end; the inner one at 35% of the length.
      Vector3 outer = spec.Top(length - 0.15f);
      Vector3 inner = spec.Top(InnerOut * length);
      // The inner head sits at 80% of the rise from the inner tack to the stay's head.
      Vector3 innerTop = stay.Head - new Vector3(0f, 0f, (1f - InnerHead) * (stay.Head.z - inner.z));

      // The outer jib's foot must stay short of the inner jib's stay.
      (Vector3, Vector3)? innerStay = null;
      if (spec.Jibs > 1) innerStay = (inner, innerTop);

      // Want sizes scale with spar length: a 3 m spar wants a 6 m luff and 3.3 m foot outside.
      KwJibCut first = Cut(outer, stay.Head, (OuterLuff * length, OuterFoot * length), stay, innerStay);
      if (first != null) cuts.Add(first);

      KwJibCut second = spec.Jibs > 1
        ? Cut(inner, innerTop, (InnerLuff * length, InnerFoot * length), stay, null)
        : null;
      if (second != null) cuts.Add(second);

      return cuts;
    }

    // The total sail area; none without a stay.
    public static float Area(KwBowsprit spec, KwJibStay stay) {
      float total = 0f;
      foreach (KwJibCut cut in stay != null ? Of(spec, stay) : new List<KwJibCut>()) total += cut.Area;
      return total;
    }

    // A blueprint bowsprit's driving power: its sail area times its cloth's drive.
    public static float Power(KwBlueprint blueprint, KwBpPiece piece) {
      if (!KwBowsprit.TryParse(KwShipParts.Saved(piece), out KwBowsprit spec)) return 0f;
      return Area(spec, KwJibStay.InBlueprint(blueprint, piece)) * KwSailCloth.Drive(spec.Cloth);
    }

    private static float Cloth(KwMastSpec mast) {
      if (mast.Sails.Count <= 0) return 0f;
      return (mast.Sails[0].Width + mast.Sails[0].Height) / 2f;
    }

    // One jib from the tack to the stay's top, no larger than wanted, clear of the
    // mast's own sails and tops, and short of the inner stay when there is one. None
    // when the stay is too short or too flat, or the jib comes out too small.
    private static KwJibCut Cut(Vector3 tack, Vector3 top, (float Luff, float Foot) want,
                                KwJibStay stay, (Vector3, Vector3)? inner) {
      Vector3 rise = top - tack;
      float run = new Vector2(rise.x, rise.y).magnitude;
      float height = rise.z;
      // Under a metre of run or rise, or steeper than fifteen degrees not reached, gives no jib.
      if (run < 1f || height < 1f || Mathf.Atan2(height, run) < Least) return null;

      Vector3 forward = new Vector3(-rise.x, -rise.y, 0f) / run;
      float alpha = Mathf.Atan2(height, run);
      // The foot rises at most ten degrees and stays at least fifteen below the stay, never below
      // level.
      float beta = Mathf.Max(0f, Mathf.Min(Rise, alpha - Least));
      // Room is the tack's distance ahead of the stay's foot, less the mast's gear and half a
      // metre.
      float room = Vector3.Dot(tack - stay.Foot, forward) - Reach(stay.Mast) - Margin;

      // Divided by the cosine so the foot's level run fits the room.
      float foot = Mathf.Min(want.Foot, room / Mathf.Cos(beta));
      // Kept to 90% of where the foot meets the inner stay.
      if (inner.HasValue) foot = Mathf.Min(foot, Clear * Crossing(tack, forward, beta, inner.Value));

      float luff = Mathf.Min(want.Luff, Mathf.Min(Highest * rise.magnitude, room / Mathf.Cos(alpha)));
      // Luffs under 0.8 or feet under 0.6 give no jib.
      if (foot < 0.6f || luff < InnerHead) return null;

      return new KwJibCut(tack, top, forward, luff, foot, alpha, beta, Cloth(stay.Mast));
    }

    // How far the mast's own gear reaches out from it: the mast, its square sails'
    // yards and bellies, its nest and its top.
    public static float Reach(KwMastSpec mast) {
      float reach = KwSailLayout.RadiusOf(mast.Mast);
      foreach (KwSailLayout sail in KwSailLayout.Of(mast)) {
        if (sail.Square) reach = Mathf.Max(reach, sail.YardX + sail.BellyAt(sail.Height));
      }
      if (mast.Tops.Nest) reach = Mathf.Max(reach, KwMastTops.NestRadius(mast.Mast));
      if (mast.Tops.HasTop && KwMastTops.TopWay(mast) > 0f) reach = Mathf.Max(reach, KwMastTops.TopHalf(mast.Mast));
      return reach;
    }

    // How far along the foot from the tack it meets the inner stay, in the plane of
    // heading and height; infinite when it doesn't.
    private static float Crossing(Vector3 tack, Vector3 forward, float beta, (Vector3, Vector3) stay) {
      Vector2 from = Plane(stay.Item1 - tack, forward);
      Vector2 span = Plane(stay.Item2 - tack, forward) - from;
      Vector2 foot = new Vector2(-Mathf.Cos(beta), Mathf.Sin(beta));

      float det = -foot.x * span.y + foot.y * span.x;
      // A foot parallel to the inner stay never meets it.
      if (Mathf.Abs(det) < 1e-05f) return float.PositiveInfinity;

      float along = (-from.x * span.y + from.y * span.x) / det;
      float onStay = (foot.x * from.y - foot.y * from.x) / det;
      // Written with negations so a NaN also counts as no crossing; the stay is stretched five
      // percent at either end.
      if (!(along > 0f) || !(onStay > -0.05f) || !(onStay < 1.05f)) return float.PositiveInfinity;
      return along;
    }

    private static Vector2 Plane(Vector3 v, Vector3 forward) {
      return new Vector2(Vector3.Dot(v, forward), v.z);
    }
  }

  // The shear that lays a sail's flat layout onto the jib's two edges: a turn back,
  // a stretch along two axes, and a turn.
  public readonly struct KwJibShear {
    public KwJibShear(float turn, float along, float up, float back) => (Turn, Along, Up, Back) =
      (turn, along, up, back);

    public float Turn { get; }
    public float Along { get; }
    public float Up { get; }
    public float Back { get; }

    public static KwJibShear Of(float alpha, float beta) {
      float cb = Mathf.Cos(beta), sb = -Mathf.Sin(beta);
      float ca = -Mathf.Cos(alpha), sa = Mathf.Sin(alpha);

      // Chooses the turn that makes the edge images' cross terms symmetric before the split into
      // scale and turn.
      float yaw = Mathf.Atan2(sb - ca, cb + sa);
      float cy = Mathf.Cos(yaw), sy = Mathf.Sin(yaw);

      float m = cy * cb + sy * sb;
      float n = cy * ca + sy * sa;
      float o = -sy * ca + cy * sa;
      // Half the angle that diagonalizes the symmetric part, giving the two stretch axes.
      float back = 0.5f * Mathf.Atan2(2 * n, m - o);
      float cs = Mathf.Cos(back), sn = Mathf.Sin(back);

      return new KwJibShear(yaw + back,
                            m * cs * cs + 2 * n * sn * cs + o * sn * sn,
                            m * sn * sn - 2 * n * sn * cs + o * cs * cs, -back);
    }

    // A point of the flat layout, taken through the shear.
    public Vector2 Apply(Vector2 p) {
      Vector2 turned = Rotate(p, Back);
      return Rotate(new Vector2(turned.x * Along, turned.y * Up), Turn);
    }

    // The root's local rotation: the heading's yaw, then the shear's turn.
    public Quaternion RootTurn(float yaw) {
      float c = Mathf.Cos(-yaw / 2), s = Mathf.Sin(-yaw / 2);
      // Yaw about up, then the shear's turn as pitch, both negated for Unity's handedness.
      return new Quaternion(0f, s, 0f, c) * Pitch(Turn);
    }

    // The shear's stretch as a local scale.
    public Vector3 Stretch => new Vector3(1f, Up, Along);

    // The cloth's own local rotation: the shear's turn back.
    public Quaternion BackTurn => Pitch(Back);

    private static Quaternion Pitch(float angle) {
      float c = Mathf.Cos(-angle / 2), s = Mathf.Sin(-angle / 2);
      return new Quaternion(s, 0f, 0f, c);
    }

    private static Vector2 Rotate(Vector2 p, float angle) {
      float c = Mathf.Cos(angle), s = Mathf.Sin(angle);
      return new Vector2(c * p.x - s * p.y, s * p.x + c * p.y);
    }
  }
}
