using UnityEngine;

namespace Broadside;

/// <summary>
/// Sorts what a shot's sweep touches (<see cref="KwStrikeKind"/>): its own
/// carrier and weapon are passed through, characters and built pieces are
/// struck, and everything else counts as ground.
/// </summary>
public sealed class KwShotPass(Rigidbody carrier, Transform weapon, Player shooter)
{
    /// <summary>
    /// How one swept collider is to be dealt with: <see cref="KwStrikeKind.None"/>
    /// for the carrier, the weapon and spared characters,
    /// <see cref="KwStrikeKind.Target"/> for other characters and built pieces,
    /// and <see cref="KwStrikeKind.Ground"/> for the rest.
    /// </summary>
    public KwStrikeKind Kind(Collider collider)
    {
        // && binds tighter than ||: the carrier's own colliders and anything under the weapon are
        // skipped.
        if (collider == null || carrier != null && collider.attachedRigidbody == carrier ||
            weapon != null && collider.transform.IsChildOf(weapon))
            return KwStrikeKind.None;

        GameObject hit = Projectile.FindHitObject(collider);
        IDestructible destructible = hit != null ? hit.GetComponent<IDestructible>() : null;

        if (destructible is Character character)
        {
            // A spared character is passed through, not treated as ground.
            return !Spared(character) ? KwStrikeKind.Target : KwStrikeKind.None;
        }

        // Only built pieces are struck; any other destructible, or none, counts as ground.
        return destructible is WearNTear
            ? KwStrikeKind.Target : KwStrikeKind.Ground;
    }

    /// <summary>Leaves the shooter and anyone they are not at war with standing.</summary>
    private bool Spared(Character character)
    {
        // Without a shooter, no character is spared.
        if (shooter == null) return false;
        if (character == shooter) return true;

        BaseAI ai = character.GetBaseAI();
        // With the shooter's PvP on, or a character that can be aggravated, only the shooter is
        // spared.
        return !(BaseAI.IsEnemy(shooter, character)
            || ai != null && ai.IsAggravatable()
            || shooter.IsPVPEnabled());
    }
}
