using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Broadside
{
  /// <summary>
  /// The hit handlers this plugin registers with <see cref="KwShipHitRouter"/>: the spars,
  /// the sails, the caps and the rudder.
  /// </summary>
  /// <remarks>
  /// Each handler answers with the part of the blow it took; a handler that finds nothing
  /// of its own to strike answers 0.
  /// </remarks>
  public static class KwRigDamageTakers
  {
    /// <summary>
    /// The energy a notch takes per unit of cut cross-section.
    /// </summary>
    public const float Wood = 1190f;

    public const float Ball = 0.1f;
    public const float SailTakes = 2f;
    public const float GrazeTakes = 5f;
    public const float CapTakes = 20f;
    public const float RudderTakes = 30f;

    /// <summary>A strike on the rudder at least this strong is passed on as a
    /// whole-blade blow.</summary>
    public const float WholeBlade = 60f;

    static bool installed;

    public static void Install()
    {
      // Install is idempotent, so handlers are never registered twice.
      if (installed)
        return;

      installed = true;

      foreach (string kind in new[] { "mast", "yard", "bowsprit" })
        KwShipHitRouter.Register(kind, Spar);

      KwShipHitRouter.Register("sail", Sail);
      KwShipHitRouter.Register("cap", Cap);
      KwShipHitRouter.Register("rudder", Rudder);
    }

    /// <summary>Reads a sail hole from a package: the piece, the sail, the hole's UV and
    /// its radius.</summary>
    public static void Pierced(KwRigDamage damage, ZPackage package)
    {
      int piece = package.ReadInt();
      int part = package.ReadInt();
      Vector2 uv = new Vector2(package.ReadSingle(), package.ReadSingle());
      // The radius is clamped to 0.05–0.5 before use; the UV check below is written so that NaN
      // fails every comparison.
      float radius = Mathf.Clamp(package.ReadSingle(), 0.05f, 0.5f);

      // Only a UV inside [0…1]², with a little slack, makes a hole; anything else,
      // NaN included, is dropped.
      if (uv.x >= -0.01f && uv.x <= 1.01f && uv.y >= -0.01f && uv.y <= 1.01f)
        KwRigDamageCuts.Hole(damage, piece, part, uv, radius);
    }

    /// <summary>The bite a strike's damage makes: square-root growth with the damage,
    /// clamped either way.</summary>
    public static float Bite(float damage)
    {
      // Square-root scaling around 108 damage: damage 108 gives 0.1, damage 27 clamps to 0.06, and
      // damage 243 or more clamps to 0.15.
      return Ball * Mathf.Clamp(Mathf.Sqrt(Mathf.Max(damage, 1f) / 108f), 0.6f, 1.5f);
    }

    /// <summary>
    /// A strike on a <see cref="KwRigSpar"/>, notched where it landed; a gaff is notched
    /// scaled by its length against the spar's.
    /// </summary>
    static float Spar(KwShipHitRouter ship, KwShipHit hit)
    {
      KwRigDamage damage = ship.GetComponent<KwRigDamage>();
      KwRigPiece piece = damage?.Parts.Get(hit.Piece);
      KwRigSpar? spar = piece?.Spar(hit.Kind == "yard" ? hit.Part : -1);

      if (damage == null || piece == null || !spar.HasValue || damage.Condition.Fallen(piece.Index))
        return 0f;

      Vector3 point = Local(ship, damage, piece, hit, out Vector3 way);

      // Part numbers from 200 up stand for a sail's gaff, the sail index being Part − 200.
      if (spar.Value.Part < 200)
      {
        return KwRigDamageCuts.Notch(damage, piece, spar.Value, point, way, hit, 1f);
      }

      int sail = spar.Value.Part - 200;
      // The set amount is floored at 0.05 before the gaff is built.
      KwRigSpar gaff = KwRigPiece.GaffOf(piece.Sails[sail], sail, Mathf.Max(KwRigDamageHits.Set(ship.GetComponent<Ship>(), piece, sail), 0.05f));

      // The notch is scaled by spar length over gaff length, the divisor floored at Ball to avoid
      // dividing by zero.
      return KwRigDamageCuts.Notch(damage, piece, gaff, point, way, hit, spar.Value.Length / Mathf.Max(gaff.Length, Ball));
    }

    /// <summary>The canvas: a hole where the shot came through, found on the sail as it
    /// is set now. Refused while the sail is down.</summary>
    static float Sail(KwShipHitRouter ship, KwShipHit hit)
    {
      KwRigDamage damage = ship.GetComponent<KwRigDamage>();
      KwRigPiece piece = damage?.Parts.Get(hit.Piece);

      if (damage == null || piece == null || hit.Part < 0 || hit.Part >= piece.Sails.Count || damage.Condition.SailDown(piece.Index, hit.Part))
        return 0f;

      Vector3 point = Local(ship, damage, piece, hit, out Vector3 way);
      float pull = KwRigDamageHits.Set(ship.GetComponent<Ship>(), piece, hit.Part);

      if (KwSailDamageHoles.Uv(piece.Sails[hit.Part], point, pull, out Vector2 uv))
        KwRigDamageCuts.Hole(damage, piece.Index, hit.Part, uv, KwRigDamageCuts.HoleRadius(hit.Damage));

      // A sail takes at most SailTakes, even when no hole lands on it.
      return Mathf.Min(hit.Energy, SailTakes);
    }

    /// <summary>A cap: chipped where struck, taking its threshold plus whatever the chip
    /// reports.</summary>
    static float Cap(KwShipHitRouter ship, KwShipHit hit)
    {
      KwRigDamage damage = ship.GetComponent<KwRigDamage>();
      KwRigPiece piece = damage?.Parts.Get(hit.Piece);

      if (damage == null || piece == null || piece.Kind != "cap" || damage.Condition.Fallen(piece.Index))
        return 0f;

      Vector3 point = Local(ship, damage, piece, hit, out Vector3 way);
      float over = KwRigDamageCuts.Chip(damage, piece, point, way, hit);

      return Mathf.Min(hit.Energy, CapTakes + over);
    }

    /// <summary>The rudder: a chunk bitten out of the blade where the strike landed.</summary>
    static float Rudder(KwShipHitRouter ship, KwShipHit hit)
    {
      KwRigDamage damage = ship.GetComponent<KwRigDamage>();
      KwRigPiece piece = damage?.Parts.Get(hit.Piece);

      // Unlike the other handlers, the rudder still takes its share when it cannot be carved.
      if (damage == null || piece == null || piece.Kind != "rudder" || piece.Tier == null)
        return Mathf.Min(hit.Energy, RudderTakes);

      // The hit's own collider names the frame to carve in; without one the piece's
      // frame is used and the point brought back to the blade's rest pose.
      Transform colliderFrame = KwRigHitFrame.Of(hit.Collider);

      Transform hinge = colliderFrame != null ? colliderFrame : damage.Frame;
      UnityEngine.Matrix4x4 intoHinge;
      Vector3 onHinge = Into(ship, hinge, hit.Point, out intoHinge);
      Vector3 local = colliderFrame != null
          ? KwMesh.ToKit(onHinge)
          : KwRigBlade.Rest(piece, piece.ToKit(onHinge));

      // A strike at WholeBlade energy or more is passed as a whole-blade blow.
      KwRigDamageCuts.Chunk(damage, piece, local, hit.Damage, hit.Energy >= WholeBlade);

      return Mathf.Min(hit.Energy, RudderTakes);
    }

    /// <summary>Where a hit landed and which way it travelled, in the struck piece's own
    /// frame: the hit collider's frame when it has one, the piece's otherwise.</summary>
    static Vector3 Local(KwShipHitRouter ship, KwRigDamage damage, KwRigPiece piece, KwShipHit hit, out Vector3 way)
    {
      Transform colliderFrame = KwRigHitFrame.Of(hit.Collider);

      if (colliderFrame != null)
      {
        UnityEngine.Matrix4x4 intoCollider;
        Vector3 onCollider = Into(ship, colliderFrame, hit.Point, out intoCollider);
        way = KwMesh.ToKit(intoCollider.MultiplyVector(hit.Direction)).normalized;
        return KwMesh.ToKit(onCollider);
      }

      UnityEngine.Matrix4x4 intoPiece;
      Vector3 onPiece = Into(ship, damage.Frame, hit.Point, out intoPiece);
      way = KwMesh.ToKit(piece.Back * intoPiece.MultiplyVector(hit.Direction)).normalized;
      return piece.ToKit(onPiece);
    }

    /// <summary>A world point brought into <paramref name="frame"/>, reading the ship's
    /// pose from its body when it has one.</summary>
    public static Vector3 Into(KwShipHitRouter ship, Transform frame, Vector3 point, out UnityEngine.Matrix4x4 into)
    {
      return Into(ship.transform, ship.Body, frame, point, out into);
    }

    /// <summary>The same, given the ship's transform and body directly; without a body
    /// the transform's own pose is used.</summary>
    public static Vector3 Into(Transform ship, Rigidbody body, Transform frame, Vector3 point, out UnityEngine.Matrix4x4 into)
    {
      UnityEngine.Matrix4x4 world = body != null ? UnityEngine.Matrix4x4.TRS(body.position, body.rotation, UnityEngine.Vector3.one) : ship.localToWorldMatrix;

      // The ship's render transform is read back against its body pose, so points land as if the
      // ship stood at its physics pose.
      into = frame.worldToLocalMatrix * ship.localToWorldMatrix * world.inverse;
      return into.MultiplyPoint3x4(point);
    }
  }
}
