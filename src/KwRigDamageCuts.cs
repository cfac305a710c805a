using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /**
   * Wounds land where the rig was shot, and the rest is arithmetic: bite
   * sets the grain lost, the energy left sets the cross-section cut, and a
   * column cut too deep is what brings a piece down.
   */
  public static class KwRigDamageCuts
  {
    /// <summary>
    /// Cuts shallower than this leave no notch.
    /// </summary>
    const float Graze = 0.02f;
    /// <summary>
    /// Every cut is held below a full sever.
    /// </summary>
    const float Deepest = 0.98f;
    const float Merge = 70f;          // cuts this many degrees apart or closer merge
    /// <summary>
    /// Also seconds for the Recent window, and the multiplier on a chunk's size.
    /// </summary>
    const float Again = 1.5f;
    /// <summary>
    /// Metres apart for Recent, and the share of a cap's length used by Base.
    /// </summary>
    const float Apart = 0.40f;
    const int MostHoles = 30;
    const int MostChips = 12;
    const int MostChunks = 16;

    /** How wide a sail's hole would grow on cloth: its bite, clamped */
    public static float HoleRadius(float damage)
    {
      // Bite is scaled by 1.6 and given a 0.04 floor, so a bite of 0.25 grows a 0.44 hole.
      return 1.6f * KwRigDamageTakers.Bite(damage) + 0.04f;
    }

    /**  1. Where the line takes the shot: spar frame, bite, cut depth, heading */
    public static float Notch(
      KwRigDamage damage,
      KwRigPiece piece,
      KwRigSpar spar,
      Vector3 kit,
      Vector3 way,
      KwShipHit hit,
      float stretch = 1f)
    {
      var (along, angle, corner) = spar.Shot(kit, way);
      // The floor keeps area above zero for the energy divide below.
      var outer = Mathf.Max(spar.Radius(along), 0.01f);
      var bite = KwRigDamageTakers.Bite(hit.Damage);
      var area = Mathf.PI * outer * outer;
      // The cut is the least of its geometric band, the energy over area at 1190 per unit, and
      // Deepest.
      var cut = Mathf.Min(new[] {
        KwRigSection.Band(corner, bite, outer),
        hit.Energy / (area * KwRigDamageTakers.Wood),
        Deepest });
      if (cut < Graze)
      {
        // A graze still takes up to 5 energy.
        return Mathf.Min(hit.Energy, KwRigDamageTakers.GrazeTakes);
      }
      var heading = Heading(damage, hit.Direction);
      var notch = new KwRigMark('n', piece.Index, spar.Part, along * stretch,
        angle, cut, bite * stretch, Seed());
      damage.Edit(marks => Cut(marks, piece, notch, heading));
      // What the cut used, capped at the hit's energy.
      return Mathf.Min(hit.Energy, cut * area * KwRigDamageTakers.Wood);
    }

    static bool Cut(
      List<KwRigMark> marks, KwRigPiece piece, KwRigMark add, float heading)
    {
      // A fallen piece takes no more notches.
      if (marks.Exists(m => m.Type == 'x' && m.Piece == piece.Index))
      {
        return false;
      }
      // A notch merges with one on the same spar when their spread is within 0.8 of their summed
      // widths and their angles are under Merge apart.
      var near = marks.FindIndex(m => m.On('n', add.Piece, add.Part)
        && Mathf.Abs(m.A - add.A) < (m.D + add.D) * 0.8f
        && Mathf.Abs(Mathf.DeltaAngle(m.B, add.B)) < Merge);
      if (near >= 0)
      {
        marks[near] = Deeper(marks[near], add);
      }
      else
      {
        marks.Add(add);
      }
      // Rudders can be cut but never fall.
      if (add.Part == KwRigSpar.Column && piece.Kind != "rudder")
      {
        Falls(marks, piece, heading);
      }
      return true;
    }

    static KwRigMark Deeper(KwRigMark was, KwRigMark add)
    {
      // The floor stops a divide by zero when both depths are zero.
      var cut = Mathf.Max(was.C + add.C, 0.0001f);
      // The new place is weighted by depth: 1.0 at depth 0.2 merged with 2.0 at depth 0.6 sits at
      // 1.75.
      var along = (was.A * was.C + add.A * add.C) / cut;
      return was.With(
        along,
        was.B,
        Mathf.Min(Deepest, was.C + add.C),
        Mathf.Max(was.D, add.D) + 0.2f * Mathf.Min(was.D, add.D));
    }

    /**  2. Where the column's worst cut goes past half, the piece falls
    *         there, along the heading the shot came from                 */
    static void Falls(List<KwRigMark> marks, KwRigPiece piece, float heading)
    {
      // Every merged column notch counts toward the worst section.
      var cuts = marks.FindAll(m => m.On('n', piece.Index, KwRigSpar.Column));
      var (along, depth) = KwRigSection.Worst(cuts);
      if (depth > 0.5f)
      {
        marks.Add(new KwRigMark(
          'x', piece.Index, KwRigSpar.Column, along, heading, depth, 0f, Seed()));
      }
    }

    /**  3. A hole in a sail, unless one was just taken close by; the oldest
    *      go once a sail holds MostHoles.                                  */
    public static void Hole(
      KwRigDamage damage, int piece, int sail, Vector2 uv, float radius)
    {
      var mast = damage.Parts.Get(piece);
      var spec = mast != null && sail >= 0 && sail < mast.Sails.Count
        ? mast.Sails[sail] : null;
      // Unknown sails and near repeats leave no hole.
      if (spec == null
        || Recent(damage, piece, sail, new Vector2(
          uv.x * spec.Width, uv.y * spec.Height)))
      {
        return;
      }
      var hole = new KwRigMark('h', piece, sail, uv .x, uv .y, radius, 0f,
        Seed());
      damage.Edit(marks =>
      {
        if (marks.Exists(m => m.Type == 'x' && m.Piece == piece))
        {
          return false;
        }
        // Oldest holes go first, so at most MostHoles - 1 remain before the new one is added.
        Limit(marks, m => m.On('h', piece, sail), MostHoles);
        marks.Add(hole);
        return true;
      });
    }

    /** A hit close to one just taken on the same sail counts once */
    static bool Recent(
      KwRigDamage damage, int piece, int sail, Vector2 metres)
    {
      var ship = damage.GetInstanceID();
      // Old entries are dropped on every call, so the list holds only the last Again seconds.
      recent.RemoveAll(r => Time.time - r.Time > Again);
      if (recent.Exists(r => r.Ship == ship && r.Piece == piece
        && r.Sail == sail && (r.Metres - metres).magnitude < Apart))
      {
        return true;
      }
      recent.Add((ship, piece, sail, metres, Time.time));
      return false;
    }

    /**  4. A cap struck: a chip where the ball dents it, and a notch in its
    *         column when the hit lands low enough.                         */
    public static float Chip(
      KwRigDamage damage,
      KwRigPiece cap,
      Vector3 kit,
      Vector3 way,
      KwShipHit hit)
    {
      var bite = KwRigDamageTakers.Bite(hit.Damage);
      var heading = Heading(damage, hit.Direction);
      // The dent is set into the cap by 0.3 of the bite, along the ball's way.
      var dent = kit + way * (0.3f * bite);
      var chip = new KwRigMark(
        'c', cap.Index, KwRigSpar.Column,
        dent.x, dent.y, dent.z, 1.3f * bite, Seed());
      var (along, angle, corner) = cap.Main.Shot(kit, way);
      var outer = Mathf.Max(cap.Main.Radius(along), 0.01f);
      var area = Mathf.PI * outer * outer;
      // only a hit within Base of the column's start cuts into it
      var cut = along <= Base(cap) ? Mathf.Min(new[] {
        KwRigSection.Band(corner, bite, outer),
        hit.Energy / (area * KwRigDamageTakers.Wood),
        Deepest }) : 0f;
      var notch = new KwRigMark(
        'n', cap.Index, KwRigSpar.Column, along, angle, cut, bite, Seed());
      damage.Edit(marks =>
      {
        Limit(marks,
          m => m.On('c', cap.Index, KwRigSpar.Column), MostChips);
        marks.Add(chip);
        if (cut >= Graze)
        {
          // Cut may add a fall when the column goes past half.
          Cut(marks, cap, notch, heading);
        }
        return true;
      });
      // Unlike Notch, this is not capped at the hit's energy.
      return cut * area * KwRigDamageTakers.Wood;
    }

    /** Where a bottom bite stops, by the cap's own run -- along the column */
    public static float Base(KwRigPiece cap)
    {
      // Never less than 0.35, so a short cap still has a base to bite.
      return Mathf.Max(0.35f, Apart * cap.Main.Length);
    }

    /**  5. A rudder struck: the chunk taken off its blade, and whether a heavy
    *      blow near the stock twists it.                                    */
    public static void Chunk(
      KwRigDamage damage, KwRigPiece rudder, Vector3 kit, float blow, bool heavy)
    {
      var bite = KwRigDamageTakers.Bite(blow);
      var half = rudder.Tier.Stock(rudder.Fit);
      // Heavy blows within 0.12 of the stock's half-width twist it.
      var twisting = heavy && Mathf.Abs(kit.x) < half + 0.12f;
      var chunk = new KwRigMark(
        'r', rudder.Index, KwRigSpar.Column,
        kit.z, Mathf.Min(kit.x + bite, -half - Graze), Again * bite,
        twisting ? 1f : 0f, Seed());
      damage.Edit(marks =>
      {
        Limit(marks, m => m.On('r', rudder.Index, KwRigSpar.Column),
          MostChunks);
        marks.Add(chunk);
        return true;
      });
    }

    // -------------------------------------------------------------------

    static void Limit(List<KwRigMark> marks, Predicate<KwRigMark> which,
      int most)
    {
      // Counts are taken afresh each pass, and the first match found is the oldest.
      while (marks.FindAll(which).Count >= most)
      {
        marks.RemoveAt(marks.FindIndex(which));
      }
    }

    /** The compass heading a ball came from, relative to the bow */
    static float Heading(KwRigDamage damage, Vector3 way)
    {
      var local = damage.Frame.InverseTransformDirection(way);
      // Zero is dead ahead; positive angles lie to starboard (+x).
      return Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
    }

    /** A random positive seed for a mark */
    static int Seed()
    {
      // Seeds are never zero.
      return seeds.Next(1, int.MaxValue);
    }

    static readonly List<(int Ship, int Piece, int Sail, Vector2 Metres, float Time)> recent =
      new List<(int, int, int, Vector2, float)>();
    static readonly System.Random seeds = new System.Random();
  }
}
