using UnityEngine;

namespace Broadside
{
    /// Growing strain on a falling mast: creaking that quickens as it leans, and a single crack once it passes the peak.
    public sealed class KwMastCreak
    {
        public const float Peak = 0.75f;
        private const float Last = 0.95f;
        private const float Seldom = 1.3f;
        private const float Often = 0.32f;

        private readonly KwRigMark fall;
        private readonly float length;
        private float next;
        private int count;
        private bool cracked;

        public KwMastCreak(KwRigMark fall, float length)
        {
            this.fall = fall;
            this.length = length;
            // The first creak comes between 0.25 and 0.6 into the fall, assuming Chance gives 0 to
            // 1.
            next = 0.25f + 0.35f * KwMastFall.Chance(fall, 100);
        }

        public void Tick(float time, Vector3 at)
        {
            float share = Mathf.Clamp01(time / length), strain = Strain(share);

            // The cracked flag makes the crack play once, even when Tick runs many times past the
            // peak.
            if (!cracked && share >= Peak)
            {
                cracked = true;
                KwRigSound.Play("sfx_wood_break", at, 1f, 0.85f);
            }

            // Creaks stop for the last 5% of the fall.
            if (time < next || share >= Last)
                return;

            // Mostly the door creak, and the more strain, the more often a branch break with it.
            float chance = KwMastFall.Chance(fall, 101 + count);
            KwRigSound.Play("sfx_darkwood_door_open", at, Mathf.Lerp(0.45f, 1f, strain),
                Mathf.Lerp(0.95f, 0.72f, strain) + 0.1f * (chance - 0.5f));
            if (chance < 0.2f + 0.55f * strain)
                KwRigSound.Play("sfx_branch_break", at, Mathf.Lerp(0.3f, 0.85f, strain), 0.9f + 0.2f * chance);
            count++;
            // Gaps shrink from about 1.3 to 0.32 times a factor of 0.75 to 1.25 as strain rises.
            next = time + Mathf.Lerp(Seldom, Often, strain) * (Peak + 0.5f * KwMastFall.Chance(fall, 300 + count));
        }

        private static float Strain(float share)
            => share >= Peak ? 1f : Mathf.Lerp(0.15f, 1f, Mathf.SmoothStep(0f, 1f, share / Peak));
    }
}
