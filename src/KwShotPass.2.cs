using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// What a shot makes of a collider in its way: its own ship and gun are passed through, friends are spared.
    /// </summary>
    public sealed class KwShotPass
    {
        private readonly Rigidbody carrier;
        private readonly Transform weapon;
        private readonly Player shooter;

        public KwShotPass(Rigidbody carrier, Transform weapon, Player shooter)
        {
            this.carrier = carrier;
            this.weapon = weapon;
            this.shooter = shooter;
        }

        public KwStrikeKind Kind(Collider collider)
        {
            // Colliders on the firing ship's own rigidbody, or inside the gun's own transform,
            // never stop the shot.
            if (collider == null || (carrier != null && collider.attachedRigidbody == carrier || weapon != null && collider.transform.IsChildOf(weapon)))
                return KwStrikeKind.None;

            GameObject hit = Projectile.FindHitObject(collider);
            IDestructible target = hit != null ? hit.GetComponent<IDestructible>() : null;
            if (target is Character character) return Spared(character) ? KwStrikeKind.None : KwStrikeKind.Target;
            // A building piece is a target; anything else, destructible or not, counts as ground.
            return target is WearNTear ? KwStrikeKind.Target : KwStrikeKind.Ground;
        }

        /// <summary>The shooter himself, and anyone he may not fight while PvP is off.</summary>
        private bool Spared(Character character)
        {
            // With no shooter nobody is spared, not even characters that are not hostile.
            if (shooter == null) return false;
            if (character == shooter) return true;

            BaseAI ai = character.GetBaseAI();
            // Enemies and aggravatable creatures are always hit; others are spared only while the
            // shooter has PvP off.
            return !(BaseAI.IsEnemy(shooter, character) || ai != null && ai.IsAggravatable()) && !shooter.IsPVPEnabled();
        }
    }
}
