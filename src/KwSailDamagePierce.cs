using UnityEngine;

namespace Broadside;

// A shot through the sail: this reads where it struck while the projectile still exists, and sends that
// spot on the sail, with the size of the hole, over the mast's network view.
public sealed class KwSailDamagePierce : MonoBehaviour, IHitProjectile
{
    /// <summary>
    /// Seconds a shot and box pair stays remembered.
    /// </summary>
    private const float Again = 1f;

    // Shots already counted, keyed by the shot and the box together: one cloth holds several boxes.
    private static readonly System.Collections.Generic.List<(int Shot, int Box, float When)> seen =
        new System.Collections.Generic.List<(int, int, float)>();

    public int Piece;
    public int Sail;
    public KwSailLayout Layout;

    public bool OnProjectileHit(Character owner, ItemDrop.ItemData weapon, Projectile projectile,
        Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        // Only shots heavy enough to hurt the ship wound the sail, and only on their first touch
        // of this box.
        if (projectile != null && KwShipHitEnergy.Heavy(projectile.m_damage) && First(projectile))
        {
            PatchGuard.Guard.Run("Broadside sail pierced", () => Send(projectile, hitPoint));
        }

        // Always false, whatever was recorded here.
        return false;
    }

    // Once per shot and box: a shot counted here within the last second does not wound again.
    private bool First(Projectile projectile)
    {
        int shot = projectile.GetInstanceID();
        int box = GetInstanceID();

        // Old entries are dropped first, so the list stays short and a reused instance id counts
        // again after a second.
        seen.RemoveAll(s => Time.time - s.When > Again);

        if (seen.Exists(s => s.Shot == shot && s.Box == box))
        {
            return false;
        }

        seen.Add((shot, box, Time.time));
        return true;
    }

    private void Send(Projectile projectile, Vector3 point)
    {
        KwRigDamage rig = GetComponentInParent<KwRigDamage>();
        Transform frame = GetComponent<KwRigHitFrame>()?.Frame;
        KwRigPiece piece = rig?.Parts.Get(Piece);
        ZNetView view = rig != null ? rig.GetComponent<ZNetView>() : null;

        // Any missing link, or a network view not yet valid, drops the shot quietly rather than
        // sending a half-filled package.
        if (rig == null || frame == null || piece == null || Layout == null ||
            view == null || !view.IsValid())
        {
            return;
        }

        Vector3 onSail = KwMesh.ToKit(KwRigDamageTakers.Into(rig.transform, rig.GetComponent<Rigidbody>(),
            frame, point, out _));
        float height = KwRigDamageHits.Set(rig.GetComponent<Ship>(), piece, Sail);

        // A point that falls outside the cloth makes no hole.
        if (!KwSailDamageHoles.Uv(Layout, onSail, height, out Vector2 uv))
        {
            return;
        }

        // Written as piece, sail, u, v, radius; whoever reads it must take them in this order.
        ZPackage package = new ZPackage();

        package.Write(Piece);
        package.Write(Sail);
        package.Write(uv.x);
        package.Write(uv.y);

        // The radius is carried from the shot.
        package.Write(KwRigDamageCuts.HoleRadius(projectile.m_damage.GetTotalPhysicalDamage()));

        view.InvokeRPC("KW_SailShot", package);
    }
}
