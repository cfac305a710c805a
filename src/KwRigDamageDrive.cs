/*
 * Turns rig wounds into lost sail drive and lost steering for a ship. Push gives the stock sail
 * mix while the rig is whole; once it is damaged, it uses a KwRigPower cached per damage
 * component, re-summed only when the damage version moves. Steer averages what is left of every
 * rudder blade and scales the ship's own helm values through a KwRigSteering kept per ship, which
 * remembers the undamaged values so the scaling never compounds.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Broadside
{
  /** Canvas gone or holed loses its drive; a rudder's blade its purchase,
   *  though steering never drops below Floor. */
  public static class KwRigDamageDrive
  {
    /// <summary>
    /// Helm share with every blade gone: an average blade of 0.5 gives 0.12 + 0.88 * 0.5 = 0.56.
    /// </summary>
    public const float Floor = 0.12f;

    /// <summary>
    /// Keyed weakly, so an entry goes with its damage component.
    /// </summary>
    static readonly ConditionalWeakTable<KwRigDamage, KwRigPower> powers =
      new ConditionalWeakTable<KwRigDamage, KwRigPower>();

    /** The stock drive while whole; once damaged, each sail's drive by
     *  how much of it still works. */
    public static Vector3 Push(Ship ship, KwSailMix mix, KwApparentWind air,
      bool halfSail)
    {
      var damage = ship.GetComponent<KwRigDamage>();
      // With no damage component or condition, or a whole rig, the drive is the stock mix.
      if (damage == null || damage.Condition == null
        || damage.Condition.Whole)
      {
        return air.Ahead * mix.Drive(air.Angle, halfSail)
          + air.Leeward * mix.Side(air.Angle, halfSail);
      }
      var power = Power(damage);
      power.Damaged(damage);
      return air.Ahead * power.Sum(KwSailPolar.Drive, air.Angle, halfSail)
        + air.Leeward * power.Sum(KwSailPolar.Side, air.Angle, halfSail);
    }

    static KwRigPower Power(KwRigDamage damage)
    {
      // A cached reading is reused only while built on the same Parts object; a new Parts rebuilds
      // it.
      if (powers.TryGetValue(damage, out KwRigPower power)
        && ReferenceEquals(power.Parts, damage.Parts))
      {
        return power;
      }
      // The old entry is removed first, since adding an existing key throws.
      powers.Remove(damage);
      power = KwRigPower.Of(damage.Parts);
      powers.Add(damage, power);
      return power;
    }

    /** Loads the post and shaft with what the stern's loss and slack left */
    public static void Steer(KwRigDamage damage)
    {
      var ship = damage.GetComponent<Ship>();
      if (ship == null)
      {
        return;
      }
      var blade = 0f;
      var blades = 0;
      foreach (var piece in damage.Parts.Pieces)
      {
        if (piece.Kind == "rudder")
        {
          blade += KwRigBlade.Left(piece, damage.Condition.Chunks(piece.Index));
          blades++;
        }
      }
      // A ship with no rudder keeps its full helm.
      var push = blades > 0 ? Floor + (1f - Floor) * blade / blades : 1f;
      // The first call for a ship creates its steering record.
      steering.GetValue(ship, _ => new KwRigSteering()).Set(ship, push);
    }

    static readonly ConditionalWeakTable<Ship, KwRigSteering> steering =
      new ConditionalWeakTable<Ship, KwRigSteering>();
  }

  /**
   * What the chunks take from the helm: a share of its ship's own values,
   * read again whenever something else has changed them.
   */
  sealed class KwRigSteering
  {
    float velocityFactor = 1f;
    float force = 1f;
    float speed = 1f;
    bool known;
    float share = 1f;

    public void Set(Ship ship, float now)
    {
      // Base values are read again on the first call, or when the ship's force values no longer
      // match the last scaled ones, meaning something else set them.
      if (!known || !Mathf.Approximately(ship.m_stearVelForceFactor,
          velocityFactor * share) || !Mathf.Approximately(ship.m_stearForce,
          force * share))
      {
        velocityFactor = ship.m_stearVelForceFactor;
        force = ship.m_stearForce;
        speed = ship.m_rudderSpeed;
        known = true;
      }
      // The share always scales the saved base values, so repeated calls give the same result.
      share = now;
      ship.m_stearVelForceFactor = velocityFactor * share;
      ship.m_stearForce = force * share;
      ship.m_rudderSpeed = speed * share;
    }
  }

  /**
   * Mast and sail reading for one anatomy: every sail's drive, summed per
   * kind, regrouped when the ship's damage version changes -- never per
   * frame across an allocation.
   */
  sealed class KwRigPower
  {
    public KwRigParts Parts { get; private set; }

    readonly System.Collections.Generic.List<
      (int Piece, int Sail, int Kind, float Drive, float Half)> sails =
      new System.Collections.Generic.List<(int, int, int, float, float)>();
    readonly float[] wholeFull = new float[4];
    readonly float[] wholeHalf = new float[4];
    readonly float[] full = new float[4];
    readonly float[] half = new float[4];
    /// <summary>
    /// Starting at -1 makes the first Damaged call always sum.
    /// </summary>
    int version = -1;

    public static KwRigPower Of(KwRigParts parts)
    {
      var power = new KwRigPower { Parts = parts };
      foreach (var piece in parts.Pieces)
      {
        // Pieces without a Mast add no sails.
        for (var i = 0; i < piece.Sails.Count && piece.Mast != null; i++)
        {
          var sail = piece.Mast.Sails[i];
          power.sails.Add((piece.Index, i, (int)KwSailPolar.Of(sail),
            piece.Way * sail.Power,
            KwShipSail.Share(piece.Mast, i, Ship.Speed.Half)));
        }
        // A jib is stored with sail -1, which Damaged routes to Jibs instead of Working.
        if (piece.Kind == "bowsprit" && piece.JibPower > 0f)
        {
          power.sails.Add((piece.Index, -1, (int)KwSailKind.Jib,
            piece.Way * piece.JibPower, piece.JibHalf));
        }
      }
      // Whole sums take every sail at full life and serve as the divisor in Sum.
      power.Sums(_ => 1f, power.wholeFull, power.wholeHalf);
      return power;
    }

    public void Damaged(KwRigDamage damage)
    {
      if (version == damage.Version)
      {
        return;
      }
      version = damage.Version;
      var condition = damage.Condition;
      Sums(s => s.Sail < 0
        ? condition.Jibs(damage.Parts.Get(s.Piece))
        : condition.Working(s.Piece, s.Sail), full, half);
    }

    void Sums(System.Func<(int Piece, int Sail, int Kind, float Drive,
      float Half), float> working, float[] atFull, float[] atHalf)
    {
      // Arrays are cleared because sums accumulate.
      System.Array.Clear(atFull, 0, atFull.Length);
      System.Array.Clear(atHalf, 0, atHalf.Length);
      foreach (var sail in sails)
      {
        var life = working(sail);
        // Kind indexes the four-slot arrays.
        atFull[sail.Kind] += sail.Drive * life;
        atHalf[sail.Kind] += sail.Drive * sail.Half * life;
      }
    }

    /** The stock mix, per kind, as damage sees it */
    public float Sum(System.Func<KwSailKind, float, float> of, float angle,
      bool halfSail)
    {
      // Each kind's damaged drive, weighted by its polar, over the whole drive of all kinds: whole
      // [10,0,0,5] and damaged [5,0,0,5] with a polar of 1 give 10 / 15 ≈ 0.67.
      var amounts = halfSail ? half : full;
      var wholes = halfSail ? wholeHalf : wholeFull;
      var normal = 0f;
      var sum = 0f;
      for (var i = 0; i < amounts.Length; i++)
      {
        normal += Mathf.Max(0f, wholes[i]);
        sum += Mathf.Max(0f, amounts[i]) * of((KwSailKind)i, angle);
      }
      // A rig with no whole drive yields zero.
      return normal > 0f ? sum / normal : 0f;
    }
  }
}
