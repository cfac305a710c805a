using UnityEngine;

namespace Broadside
{
    // What a wind does to a sail: how much of it is drawing, how much of it
    // luffs, and the phases of its billow and shake, eased from one update to
    // the next.
    public sealed class KwSailWind
    {
        private const float Tau = 6.2831855f;

        // How much harder a drawing sail fills in a full wind, and the base
        // rate of its shake.
        public const float Gale = 0.8f;

        private float billowA;
        private float billowB;
        private float breath;
        private float flapA;
        private float flapB;
        private bool settled;
        private int side = 1;

        public KwSailWind(float seed)
        {
            // Each phase starts from the seed at a different rate, so sails with different seeds
            // do not billow or shake in step.
            billowA = seed * Tau;
            billowB = seed * 7.3f % Tau;
            breath = seed * 3.1f % Tau;
            flapA = seed * 5.7f % Tau;
            flapB = seed * 11.9f % Tau;
        }

        // What the sail is drawing, signed by the side it fills from.
        public float Fill { get; private set; }

        // How much the cloth is shaking.
        public float Luff { get; private set; }

        // How much the wind is blowing over the cloth.
        public float Windy { get; private set; }

        // Which way the drive pulls the ship: a square's from −1 to +1 with
        // the wind across it, a fore and aft one always +1, eased toward.
        public float Way { get; private set; }

        // One wind update over dt. f is how far along the sail the luff
        // shakes.
        public void Feel(in KwSailAir air, bool square, float f, float dt)
        {
            // The first of it is taken as it is, not eased up from nothing.
            var a = settled ? dt : 1000f;
            settled = true;
            (float fill, float luff) = square ? Square(in air) : Along(in air);
            // Strength eases in, e.g. 0.5 gives 1 − 0.25 = 0.75 of a full wind.
            var full = 1f - (1f - air.Strength) * (1f - air.Strength);
            var size = 0.3f + 0.7f * full;
            // The extra fill in a gale goes only to a square drawing forward, or to any
            // fore-and-aft sail.
            var gale = square && fill > 0f || !square ? 1f + Gale * full * full : 1f;
            // Running with the wind at 10 m/s or more removes a quarter of the fill.
            var target = fill * size * gale * (1f - 0.25f * Mathf.Clamp01(Vector3.Dot(air.Speed, air.Wind) / 10f));
            // Filling further on the same side eases at 0.9 a second; slackening or switching
            // sides eases at 0.4.
            var swell = target * Fill >= 0f && Mathf.Abs(target) > Mathf.Abs(Fill);
            Fill = Mathf.MoveTowards(Fill, target, a * (swell ? 0.9f : 0.4f));
            Windy = Mathf.MoveTowards(Windy, Mathf.Clamp01(air.Strength * 1.5f), a * 0.6f);
            var blowing = luff * (0.3f + 0.7f * Windy) * Mathf.Clamp01(2f * f)
                          + 2.4f * f * (1f - f) * (0.4f + 0.6f * Windy);
            Luff = Mathf.MoveTowards(Luff, Mathf.Clamp01(blowing), a * 1.2f);
            Way = Mathf.MoveTowards(Way, square ? Mathf.Clamp(Vector3.Dot(air.Wind, air.Left) * 2.5f, -1f, 1f) : 1f, a * 0.5f);
            Advance(dt);
        }

        // A square: how much it draws with the wind from behind it, and how
        // much it shakes as the wind comes round ahead.
        private static (float fill, float luff) Square(in KwSailAir air)
        {
            var on = Vector3.Dot(air.Wind, air.Forward);
            // Example: a wind right behind draws 1; one at −0.3 draws 0.6·(1 − 0.67) ≈ 0.2 and
            // shakes 0.67; right ahead backs to −0.2.
            if (on >= 0f) { return (0.6f + 0.4f * on, 0f); }
            if (on > -0.45f) { return (0.6f * (1f + on / 0.45f), -on / 0.45f); }

            var behind = (-on - 0.45f) / 0.55f;
            return (-0.2f * behind, 1f - 0.4f * behind);
        }

        // A fore and aft sail: how much it draws with the wind across it, on
        // the side it last filled from, and how much it shakes — a wind right
        // ahead shakes all of it.
        private (float fill, float luff) Along(in KwSailAir air)
        {
            var across = Vector3.Dot(air.Wind, air.Left);
            // The side changes only beyond ±0.12 across, so a wind near the line of the sail keeps
            // it on the side it filled from.
            if (Mathf.Abs(across) > 0.12f) { side = across > 0f ? 1 : -1; }
            var on = Mathf.Clamp01(Mathf.Abs(across) * 1.25f + 0.45f * Mathf.Max(0f, Vector3.Dot(air.Wind, air.Forward)));
            // Luff falls off as the draw grows and is gone once it reaches 0.5.
            return (side * on, 1f - Mathf.Clamp01(on / 0.5f));
        }

        // Where the cloth is in its billow, breath and shake: each goes round
        // faster as the wind grows, the shake faster still as it luffs.
        private void Advance(float dt)
        {
            var billowStep = Tau * (0.16f + 0.20f * Windy) * dt;
            var flapStep = Tau * (Gale + 1.4f * Windy) * (0.7f + 0.3f * Luff) * dt;
            // Phases wrap at a full turn, so they stay small however long it runs.
            billowA = (billowA + billowStep) % Tau;
            billowB = (billowB + billowStep * 1.43f) % Tau;
            breath = (breath + Tau * (0.09f + 0.05f * Windy) * dt) % Tau;
            flapA = (flapA + flapStep) % Tau;
            flapB = (flapB + flapStep * 1.55f) % Tau;
        }

        // What this sail means to the wind as it stands, for a dressing to
        // pose the mesh with: its spill from Way, its shake from Luff, all of
        // it scaled to the sail's own size.
        public KwSailNow Now(KwSailLayout s, float f, Vector3 swing)
        {
            // The size reference is never below 1, so the wave numbers stay finite.
            var reference = Mathf.Max(new[] { s.Width, f * s.Height, 1f });
            var hang = s.Aloft;
            return new KwSailNow
            {
                Fill = Fill,
                Billow = hang * reference * 0.035f * (0.2f + Gale * Windy) * (1f - 0.3f * Mathf.Min(Mathf.Abs(Fill), 1f)),
                Breath = reference * 0.012f * Windy * Mathf.Sin(breath),
                Flap = hang * Mathf.Min(reference * 0.065f, 0.9f) * Luff * (0.35f + 0.65f * Windy),
                K1 = Tau / (1.1f * reference),
                K2 = Tau / (0.75f * reference),
                Kf = Tau / (0.6f * reference),
                Way = Way,
                Spill = s.Square ? 1f - Mathf.Abs(Way) : 0f,
                PhaseA = billowA,
                PhaseB = billowB,
                FlapA = flapA,
                FlapB = flapB,
                Normal = s.Square ? Vector3.forward : Vector3.left,
                Swing = swing
            };
        }
    }
}
