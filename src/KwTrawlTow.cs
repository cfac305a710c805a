using UnityEngine;

namespace Broadside
{
    /// <summary>The trawl net's hang in the water: where it rides behind the
    /// sheave, how deep it goes for the rope paid out, and how far it reaches
    /// astern. Those three are clamped against each other, so the net keeps
    /// within the rope, and it is held clear of the sea floor.</summary>
    public sealed class KwTrawlTow
    {
        /// <summary>
        /// The net's point in world space; it is laid out only once Started is true.
        /// </summary>
        public Vector3 At => at;
        /// <summary>The towing direction; settles where the net builds way.</summary>
        public Vector3 Way => way;
        /// <summary>Local degrees of pitch below the horizon the bag hangs,
        /// smoothed: 90 straight down while the rope is short, falling away
        /// as more rope is out and the ship picks up speed.</summary>
        public float Pitch => pitch;
        /// <summary>Held back by the floor this reach.</summary>
        public bool Snagged { get; private set; }
        /// <summary>The hang is laid out for the current cast.</summary>
        public bool Started => started;

        /// <summary>
        /// Clearing started makes the next Step lay the net down afresh through Begin.
        /// </summary>
        public void Reset()
        {
            started = false;
            Snagged = false;
            // float.MinValue means no floor has been read; Begin zeroes nextFloor, so the first
            // Floored call reads it straight away.
            floor = float.MinValue;
        }

        /// <summary>One frame: ease the hang toward what the ship is doing
        /// now, then tow it through the water.</summary>
        public void Step(Vector3 sheave, Vector3 astern, float speed,
            float rope, float dt)
        {
            // Share of the way to Stream speed, eased: 2.5 m/s gives 0.5, and 5 m/s or more gives
            // 1.
            float share = KwTrawlTune.Ease(speed / KwTrawlTune.Stream);
            float water = KwTrawlSea.Water;
            // Reach is taken at the target depth, not the smoothed one. With the sheave 2 m above
            // the water, depth 3.5 and rope 14, the drop is 5.5 and the reach is sqrt(196 -
            // 30.25), about 12.87.
            float most = Reach(sheave, rope, water, Depth(share));
            // Begin runs before the easing, so depth, reach and pitch start at their targets
            // instead of easing up from zero.
            if (!started)
            {
                Begin(sheave, astern, rope, share, most);
            }
            depth += (Depth(share) - depth) * Eased(dt, DepthEase);
            // The target reach runs from 45% of the full reach at rest to all of it at Stream
            // speed: 12.87 at rest gives about 5.79.
            reach += (most * Mathf.Lerp(Slackness, 1f, share) - reach) * Eased(dt, ReachEase);
            Towed(sheave, rope, water);
            // Pitch is eased before Floored, because the floor clearance depends on it.
            pitch += (Droop(share, rope) - pitch) * Eased(dt, PitchEase);
            // Floored runs last so that its lift above the bed is not undone by the rope clamp in
            // Towed.
            Floored(rope);
        }

        /// <summary>Lay the net down where it starts: astern at its depth and
        /// reach when the rope is fully out, else just below the sheave.</summary>
        private void Begin(Vector3 sheave, Vector3 astern, float rope, float share, float most)
        {
            // The net starts level astern, or straight back when the astern direction is near
            // vertical.
            way = Level(astern, Vector3.back);
            float target = Depth(share);
            float ease = Droop(share, rope);
            depth = target;
            pitch = ease;
            started = true;
            nextFloor = 0f;
            reach = most * Mathf.Lerp(Slackness, 1f, share);
            // The 0.01 tolerance absorbs float error. Only the full rope of Out lays the net
            // astern, so while Casting it starts under the sheave.
            bool paid = rope >= KwTrawlTune.RopeOut - 0.01f;
            at = paid ? sheave + way * reach : sheave + Vector3.down * SnagRise;
            if (paid)
            {
                // Only the height is set here; the position across the water comes from the reach
                // along way.
                at.y = KwTrawlSea.Water - depth;
            }
        }

        /// <summary>One frame of water: the net trails along its own bearing
        /// from the sheave, out to its reach, kept within the rope.</summary>
        private void Towed(Vector3 sheave, float rope, float water)
        {
            Vector3 aim = at - sheave;
            aim.y = 0f;
            float gone = aim.magnitude;
            // The bearing is only re-read once the net is more than 0.3 m from the sheave across
            // the water, where the direction is steady. Otherwise the last one is kept.
            if (gone > SnagRise)
            {
                way = aim / gone;
            }
            // The net holds its place in the water until the sheave has moved more than reach from
            // it, then is dragged along at reach. At rest it does not drift outward.
            Vector3 go = sheave + way * Mathf.Min(gone, reach);
            go.y = water - depth;
            Vector3 pull = go - sheave;
            // A straight rope cannot be longer than the rope paid out, so a short rope pulls the
            // net up toward the sheave, above its depth.
            at = pull.sqrMagnitude > rope * rope
                ? sheave + pull.normalized * rope
                : go;
        }

        /// <summary>Keep the net above the floor by how far the bag hangs
        /// below it at its pitch, and say whether the bed held it back.</summary>
        private void Floored(float rope)
        {
            if (Time.time >= nextFloor)
            {
                nextFloor = Time.time + FloorEvery;
                // The higher of the bed under the net and 6 m ahead along its way, so the net
                // lifts before a rising bed reaches it.
                floor = Mathf.Max(KwTrawlSea.Floor(at), KwTrawlSea.Floor(at + way * 6f));
            }
            // The lowest height the net's point may take: the floor, the 0.3 m clearance, and how
            // far the bag hangs below the point.
            float deep = floor + SnagRise + Below(pitch, KwTrawlTune.Bunch(rope));

            // This is judged before the lift below. The net only counts as snagged when it sits
            // below the floor plus the bag's hang, not merely inside the clearance.
            Snagged = at.y < deep - SnagRise;
            if (at.y < deep)
            {
                at.y = deep;
            }
        }

        /// <summary>How far the bag hangs below its point at a pitch: the
        /// lower of the mouth and the nose, scaled by the net's bunching.</summary>
        public static float Below(float pitch, Vector3 scale)
        {
            // With full scale at 90 degrees: mouth 4.5, nose 10.9, so 10.9. At 5 degrees: mouth
            // about 2.25, nose about 1.76, so 2.25.
            float s = Mathf.Sin(pitch * Mathf.Deg2Rad);
            float c = Mathf.Cos(pitch * Mathf.Deg2Rad);
            float mouth = 4.5f * scale.z * s + 1.86f * scale.y * c;
            float nose = 10.9f * scale.z * s + 0.81f * scale.y * c;
            return Mathf.Max(mouth, nose);
        }

        private static float Depth(float share)
        {
            // Share 0 gives 3.5 m below the surface, and share 1 gives 1.2 m.
            return Mathf.Lerp(KwTrawlTune.DeepSlow, KwTrawlTune.DeepFast, share);
        }

        /// <summary>How far back the rope can reach at this depth.</summary>
        private static float Reach(Vector3 sheave, float rope, float water, float depth)
        {
            float vertical = sheave.y - (water - depth);
            // When the rope is shorter than the drop, the reach is zero rather than the square
            // root of a negative number.
            return Mathf.Sqrt(Mathf.Max(rope * rope - vertical * vertical, 0f));
        }

        /// <summary>How far the net pitches below the horizon: straight down
        /// while the rope is short, coming round as it pays out to the slow
        /// pitch, and on toward the fast pitch as the ship speeds up.</summary>
        private static float Droop(float share, float rope)
        {
            // Rope up to 0.3 gives 90 degrees, and rope from 4 gives between 20 and 5 by share.
            // Rope 14 at share 0.5 gives 12.5.
            return Mathf.Lerp(
                HangPitch,
                Mathf.Lerp(
                    SlowPitch,
                    FastPitch,
                    share),
                KwTrawlTune.Ease(
                    (rope - KwTrawlTune.RopeHang) /
                    (Hanging - KwTrawlTune.RopeHang)));
        }

        /// <summary>A heading with the vertical taken out.</summary>
        private static Vector3 Level(Vector3 way, Vector3 otherwise)
        {
            way.y = 0f;
            // Headings shorter than 0.01 are too small to normalise reliably, so the fallback is
            // used.
            return way.sqrMagnitude > 1e-4f ? way.normalized : otherwise;
        }

        private static float Eased(float dt, float seconds)
        {
            // The fraction of the remaining gap closed this frame, whatever the frame rate. A
            // negative dt closes nothing. At dt 1/60 and 1.5 s it is about 0.011, and about 63% of
            // the gap is gone after `seconds`.
            return 1f - Mathf.Exp(-Mathf.Max(dt, 0f) / seconds);
        }

        //How the depth smoothing settles.
        private const float DepthEase = 1.5f;
        //How the reach settles.
        private const float ReachEase = 2f;
        //How the net's pitch swings as the speed changes, so it lifts
        //rather than snapping.
        private const float PitchEase = 0.8f;
        //How often the floor is read back, not every frame.
        private const float FloorEvery = 0.25f;
        //Share of the full reach the net takes at rest.
        private const float Slackness = 0.45f;
        /// <summary>The net's pitch at rest, straight down.</summary>
        private const float HangPitch = 90f;
        /// <summary>The net's pitch below the horizon at slow pace.</summary>
        private const float SlowPitch = 20f;
        /// <summary>The net's pitch below the horizon at fast pace.</summary>
        private const float FastPitch = 5f;
        /// <summary>The rope out at which the net has come round from
        /// hanging straight down.</summary>
        private const float Hanging = 4f;
        //Clearance kept between the net and the floor.
        private const float SnagRise = 0.3f;
        private Vector3 at;
        private Vector3 way;
        private float depth;
        private float reach;
        private float pitch;
        /// <summary>
        /// A Time.time value.
        /// </summary>
        private float nextFloor;
        private bool started;
        private float floor = float.MinValue;
    }
}
