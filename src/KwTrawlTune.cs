using UnityEngine;

namespace Broadside
{
    /// <summary>How the trawl net works, in one place: the seconds it takes
    /// to pay out and haul in, the rope, bunching and roll at any moment of
    /// it, and the speeds asked of the ship.</summary>
    public static class KwTrawlTune
    {
        /// <summary>Seconds until the 14 m of rope is out.</summary>
        public const float CastTime = 5f;

        /// <summary>Seconds until it is up on the deck again.</summary>
        public const float HaulTime = 6f;

        /// <summary>Seconds the landing spends swinging the arm inboard.</summary>
        public const float SwungIn = 2f;

        /// <summary>Seconds of the landing done when the net starts to wobble
        /// as the catch drops.</summary>
        public const float DropAt = 2.4f;

        /// <summary>Seconds of the landing done when the catch has been tipped
        /// onto the deck.</summary>
        public const float Emptied = 3.4f;

        /// <summary>Seconds of the landing done when the arm starts to swing
        /// back.</summary>
        public const float Wound = 5f;

        /// <summary>Seconds from finishing to stowed.</summary>
        public const float LandTime = 6.6f;

        /// <summary>Rope out during the trawl.</summary>
        public const float RopeOut = 14f;

        /// <summary>Rope out at the start of the cast and the end of the haul.</summary>
        public const float RopeHang = 0.3f;

        /// <summary>The rope at which the net has stopped bunching.</summary>
        public const float Unbunched = 6f;

        /// <summary>The trawl's depth at slow speed.</summary>
        public const float DeepSlow = 3.5f;

        /// <summary>And at fast speed.</summary>
        public const float DeepFast = 1.2f;

        /// <summary>The speed at which the net's hang has fully eased from
        /// slow to fast, and the speed at or below which the net fishes
        /// nothing.</summary>
        public const float Stream = 5f;
        /// <summary>
        /// Share is zero at or below this speed.
        /// </summary>
        public const float Slack = 0.5f;

        /// <summary>The speed at which the catch share has done its easing.</summary>
        public const float Trawling = 1.5f;

        /// <summary>Where the catch share starts to fall as the net lifts.</summary>
        public const float Lifting = 4.5f;

        /// <summary>The skipping speed.</summary>
        public const float Skipping = 8f;

        /// <summary>The least share of the catch at the highest speeds.</summary>
        public const float SkipShare = 0.25f;

        /// <summary>Seconds it takes to land one fish.</summary>
        public const float SecondsPerFish = 30f;

        /// <summary>How many a net holds.</summary>
        public const int Capacity = 12;

        /// <summary>Drag every trawling net adds to its ship.</summary>
        public const float DragPerNet = 0.4f;

        /// <summary>The least water depth to trawl in.</summary>
        public const float MinWater = 3f;

        /// <summary>The least over the sea floor the hang will take.</summary>
        public const float Clearance = 0.3f;

        /// <summary>How far an empty net rides down the tilt of a rolling ship.</summary>
        public const float RollEmpty = 0.11f;

        /// <summary>How far a full net rides down the tilt.</summary>
        public const float RollFull = 0.23f;

        /// <summary>How much of a full catch the net takes at this speed:
        /// none at or below Slack, easing up to all at Trawling, all up to
        /// Lifting, then falling toward SkipShare.</summary>
        public static float Share(float speed)
        {
            if (speed <= Slack)
            {
                return 0f;
            }
            if (speed < Trawling)
            {
                // Eased from 0.5 to 1.5 m/s: 1.0 m/s gives 0.5.
                return Ease((speed - Slack) / (Trawling - Slack));
            }

            if (speed <= Lifting)
            {
                return 1f;
            }
            // A linear fall across DeepSlow, 3.5 m/s, above Lifting. 6.25 m/s gives 0.625, and
            // from 8 m/s it holds at 0.25.
            return Mathf.Lerp(1f, SkipShare, Mathf.Clamp01((speed - Lifting) / DeepSlow));
        }

        /// <summary>How much rope the net has paid out at this moment,
        /// rising to its fourteen metres on the cast and easing back in on
        /// the haul.</summary>
        public static float Rope(KwTrawlStep step, float t)
        {
            switch (step)
            {
                case KwTrawlStep.Casting:
                    // From 0.3 to 14 m over 5 s, eased: 2.5 s in gives about 7.15 m.
                    return Mathf.Lerp(RopeHang, RopeOut, Ease(t / CastTime));
                case KwTrawlStep.Out:
                    return RopeOut;
                case KwTrawlStep.Hauling:
                    return Mathf.Lerp(RopeOut, RopeHang, Ease(t / HaulTime));
                case KwTrawlStep.Landing:
                    return RopeHang;
                default:
                    // Stowed has no rope out.
                    return 0f;
            }
        }

        /// <summary>How much the net follows the ship's roll at this moment:
        /// fully when stowed, easing off as it is cast, none while out, and
        /// coming back as it is hauled and landed.</summary>
        public static float Roll(KwTrawlStep step, float t)
        {
            switch (step)
            {
                case KwTrawlStep.Casting:
                    return 1f - Ease(t / CastTime);
                case KwTrawlStep.Out:
                    return 0f;
                case KwTrawlStep.Hauling:
                    // Rises linearly to 0.15 by the end of the haul, which is where Landing takes
                    // over, so there is no jump.
                    return 0.15f * Mathf.Clamp01(t / HaulTime);
                case KwTrawlStep.Landing:
                    // Holds 0.15 until Emptied, because Ease clamps the negative input, then eases
                    // to 1 by Wound.
                    return Mathf.Lerp(
                        0.15f,
                        1f,
                        Ease((t - Emptied) / (Wound - Emptied)));
                default:
                    return 1f;
            }
        }

        /// <summary>How far the arm has swung round at this moment: zero but
        /// while landing, when it eases round by a half turn, holds there,
        /// and swings back over the last span.</summary>
        public static float Swing(KwTrawlStep step, float t)
        {
            // The swing is 180 degrees, whatever the name says.
            const float quarter = 180f;
            if (step != KwTrawlStep.Landing)
            {
                return 0f;
            }
            if (t < SwungIn)
            {
                return quarter * Ease(t / SwungIn);
            }
            if (t < Wound)
            {
                return quarter;
            }
            // Back to zero between 5 s and 6.6 s, and it stays at zero after that.
            return quarter * (1f - Ease((t - Wound) / (LandTime - Wound)));
        }

        /// <summary>How much of the net is shown at this moment: none when
        /// stowed, all otherwise, but fading out once the catch is emptied
        /// while landing.</summary>
        public static float Shown(KwTrawlStep step, float t)
        {
            if (step == KwTrawlStep.Stowed)
            {
                return 0f;
            }
            if (step == KwTrawlStep.Landing && t >= Emptied)
            {
                // Fades from 1 at 3.4 s to 0 at 5 s, over the same span as the roll's return.
                return 1f - Ease((t - Emptied) / (Wound - Emptied));
            }
            return 1f;
        }

        /// <summary>How far the net wobbles at this moment of the landing,
        /// in degrees: a dying shake between the drop and the emptying.</summary>
        public static float Wobble(float t)
        {
            if (t < DropAt || t > Emptied)
            {
                return 0f;
            }
            float d = t - DropAt;
            // 12 degrees at 20 rad/s, about 3.2 shakes a second, dying linearly to zero over the 1
            // s to Emptied.
            return 12f * Mathf.Sin(d * 20f) * (1f - d / (Emptied - DropAt));
        }

        /// <summary>The net's scale at this length of rope: bunched small
        /// while little rope is out, opening to full as it pays out.</summary>
        public static Vector3 Bunch(float rope)
        {
            // Rope 0.3 gives (0.18, 0.2, 0.12), and from 6 m the scale is full size.
            float e = Ease((rope - RopeHang) / (Unbunched - RopeHang));
            return new Vector3(
                Mathf.Lerp(0.18f, 1f, e),
                Mathf.Lerp(0.2f, 1f, e),
                Mathf.Lerp(0.12f, 1f, e));
        }

        /// <summary>Smoothstep over zero to one, clamped at the ends.</summary>
        public static float Ease(float x)
        {
            // Inputs outside 0..1 hold at the ends. 0.25 gives 0.15625, and 0.5 gives 0.5.
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(x));
        }
    }
}
