using UnityEngine;

namespace Broadside
{
    /// Runs the trawl's steps on the peer that owns the winch: casting, fishing, hauling and landing.
    public sealed class KwTrawlOwner
    {
        /// Seconds between catch rolls.
        private const float CatchEvery = 1f;

        private readonly KwTrawlWinch winch;
        private float nextCatch;

        public KwTrawlOwner(KwTrawlWinch winch)
        {
            this.winch = winch;
        }

        /// Casts a stowed net from a ship, or hauls in one that is out.
        public void Use(int want)
        {
            ZDO zdo = winch.Zdo;
            // Only the owner advances the steps; other peers do nothing.
            if (zdo == null || zdo.IsOwner() == false) return;

            KwTrawlStep step = KwTrawlState.Step(zdo);
            // want 1 casts and want 2 hauls; any other value does nothing. Casting also resets the
            // fare to None.
            if (want == 1 && step == KwTrawlStep.Stowed && winch.Ship != null)
            {
                KwTrawlState.Begin(zdo, KwTrawlStep.Casting);
                KwTrawlState.Fares(zdo, KwTrawlFare.None);
            }
            else if (want == 2 && step == KwTrawlStep.Out) KwTrawlState.Begin(zdo, KwTrawlStep.Hauling);
        }

        /// A winch no longer riding a ship is stowed at once.
        public void Tick(ZDO zdo, KwTrawlStep step, float t)
        {
            // This comes first, so a winch off a ship stows from any step. Begin leaves the catch
            // as it is.
            if (step != KwTrawlStep.Stowed && winch.Riding == false) { KwTrawlState.Begin(zdo, KwTrawlStep.Stowed); return; }
            // Casting takes 5 s and hauling 6 s, timed by Since on the shared clock.
            if (step == KwTrawlStep.Casting && t >= 5f) KwTrawlState.Begin(zdo, KwTrawlStep.Out);
            else if (step == KwTrawlStep.Out) Fish(zdo);
            else if (step == KwTrawlStep.Hauling && t >= 6f) KwTrawlState.Begin(zdo, KwTrawlStep.Landing);
            else if (step == KwTrawlStep.Landing) Land(zdo, t);
        }

        /// Rolls for a catch once a second while the net is being towed.
        private void Fish(ZDO zdo)
        {
            // nextCatch lives on this instance, not on the ZDO, so it starts at 0 and a new owner
            // rolls straight away.
            if (Time.time < nextCatch) return;
            nextCatch = Time.time + CatchEvery;
            if (winch.Ship != null && winch.Tow.Started) KwTrawlCatch.Step(zdo, winch, CatchEvery);
        }

        /// Drops the catch onto the ship once the net has come up, then stows the winch.
        private void Land(ZDO zdo, float t)
        {
            // With an empty catch the winch stows at 6.6 s. With a catch it stows only once the
            // catch has dropped, which needs a ship.
            bool leg = KwTrawlState.Count(zdo) > 0;
            if (leg && t >= 2.4f && winch.Ship != null)
            {
                KwTrawlDrop.Land(winch, winch.Ship, zdo);
                leg = false;
            }
            if (leg == false && t >= 6.6f)
                KwTrawlState.Begin(zdo, KwTrawlStep.Stowed);
        }
    }
}
