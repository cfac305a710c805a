using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /**
   * Where the kept rig is struck: one hit set per piece, swung each frame,
   * hoisted anew when the ship's speed setting changes, and always changed
   * without disturbing the body's mass.
   */
  public sealed class KwRigDamageHits : MonoBehaviour
  {
    const float Every = 0.25f;
    Ship ship;
    Rigidbody body;
    float looked;
    /// <summary>
    /// -1 matches no setting, so the first look always hoists.
    /// </summary>
    Ship.Speed speed = (Ship.Speed)(-1);
    readonly List<KwRigHitSet> sets = new List<KwRigHitSet>();

    public static KwRigDamageHits Add(KwRigDamage damage)
    {
      var holder = KwRigDamageBoxes.Holder(
        damage.Frame, "rig_hits", Vector3.zero, Quaternion.identity);
      var hits = holder.gameObject.AddComponent<KwRigDamageHits>();
      hits.ship = damage.GetComponent<Ship>();
      hits.body = damage.GetComponent<Rigidbody>();
      var fittings = damage.Frame.Find("fittings");
      var colliders = damage.Frame.Find("colliders");
      hits.Kept(() =>
      {
        foreach (var piece in damage.Parts.Pieces)
        {
          hits.sets.Add(KwRigHitSet.Make(holder, piece, fittings, colliders));
        }
        return true;
      });
      return hits;
    }

    /** Share of a sail set at the ship's speed setting; 1 without ship or mast */
    public static float Set(Ship ship, KwRigPiece mast, int i)
    {
      return ship == null || mast.Mast == null
        ? 1f
        : KwShipSail.Share(mast.Mast, i, ship.GetSpeedSetting());
    }

    void Update()
    {
      // Swinging happens every frame; only the speed check is throttled.
      foreach (var set in sets)
      {
        set.Swing();
      }
      // The speed setting is checked at most every Every seconds.
      if (ship == null || Time.time - looked < Every)
      {
        return;
      }
      looked = Time.time;
      var now = ship.GetSpeedSetting();
      if (now == speed)
      {
        return;
      }
      speed = now;
      Kept(() =>
      {
        sets.ForEach(set => set.Hoist(ship));
        return true;
      });
    }

    public void Show(KwRigCondition condition)
    {
      Kept(() =>
      {
        sets.ForEach(set => set.Show(condition));
        return true;
      });
    }

    /** Pieces rebuilt after a refit take fresh hits; the rest keep theirs */
    public void Refit(KwRigDamage damage, ICollection<int> remade)
    {
      var fittings = damage.Frame.Find("fittings");
      var colliders = damage.Frame.Find("colliders");
      Kept(() =>
      {
        // Sets for remade pieces are dropped before new ones are made for them.
        sets.RemoveAll(set => set.Drop(remade));
        foreach (var piece in damage.Parts.Pieces)
        {
          if (!remade.Contains(piece.Index))
          {
            continue;
          }
          var set = KwRigHitSet.Make(
            transform, piece, fittings, colliders);
          if (ship != null)
          {
            set.Hoist(ship);
          }
          sets.Add(set);
        }
        return true;
      });
    }

    void Kept(Func<bool> change)
    {
      // The body's mass is saved before the change and put back after, so adding or moving
      // colliders leaves mass unchanged.
      var mass = KwBodyMass.Of(body);
      change();
      mass.Put(body);
    }
  }
}
