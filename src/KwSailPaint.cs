using System;
using UnityEngine;

namespace Broadside
{
    // One emblem, loaded and read once, handed to every sail that shows it.
    public sealed class KwEmblemArt
    {
        public KwEmblemArt(Color32[] pixels, int width, int height, float aspect)
        {
            Pixels = pixels; Width = width; Height = height; Aspect = aspect;
        }

        public Color32[] Pixels { get; }
        public int Width { get; }
        public int Height { get; }

        // width over height
        public float Aspect { get; }

        public Color32 At(float x, float y)
        {
            // x and y run from 0 to 1. Clamping keeps 1.0 on the last texel: 1.0 × 64 becomes 63
            // on a 64-wide picture.
            var px = Mathf.Clamp((int)(x * Width), 0, Width - 1);
            var py = Mathf.Clamp((int)(y * Height), 0, Height - 1);
            return Pixels[py * Width + px];
        }
    }

    // One sail's own colours and emblem, painted onto a copy of its cloth so that the cloth it
    // was made from never changes.
    public static class KwSailPaint
    {
        // how much of the cloth's own colour there still is
        private const float Kept = 0.15f;

        // the border's width, as a share of the cloth's least extent
        private const float BorderShare = 0.075f;

        // the emblem's size, as a share of the sail's middle circle
        private const float ArtShare = 0.92f;

        private sealed class Job
        {
            public Job(KwSailPattern pattern, KwSailFrame frame, KwEmblemArt art, float mean)
            {
                // Dye, border width and edge depend only on the pattern and frame, so they are
                // worked out once per paint and not once per texel.
                Pattern = pattern; Split = frame.Split; Mean = mean; Dye = KwSailDye.Colour(pattern.Colour);
                (Centre, Radius) = frame.Middle;
                Border = BorderShare * frame.Least;
                // The corners are mapped through frame.On, so the border is measured in the same
                // space as each texel's own position.
                Edge = Array.ConvertAll(frame.Corners, c => frame.On(c.x, c.y));
                Box = frame.Box;
            }
            public KwSailPattern Pattern { get; }
            public Rect Box { get; }
            public Vector2 Split { get; }
            public float Mean { get; }
            public Color32 Dye { get; }
            public Vector2 Centre { get; }
            public float Radius { get; }
            public float Border { get; }
            public Vector2[] Edge { get; }
        }

        public static Color32[] Paint(Color32[] cloth, int size, KwSailPattern pattern,
            KwSailFrame frame, KwEmblemArt art)
        {
            // The result is a new array, so the cloth passed in is never written.
            var painted = new Color32[cloth.Length];
            var job = new Job(pattern, frame, art, Mean(cloth));

            for (var row = 0; row < size; row++)
                for (var col = 0; col < size; col++)
                {
                    // across and up the cloth
                    var x = (col + 0.5f) / size;
                    var y = (row + 0.5f) / size;
                    var colour = cloth[row * size + col];

                    // the cloth's own brightness here against its mean, held within a small band
                    // so that a fold still reads through the dye
                    var shade = Mathf.Clamp(Lightness(colour) / job.Mean, 0.6f, 1.35f);
                    var on = frame.On(x, y);

                    var dyed = Dyed(job, x, y, on);
                    var stamped = dyed ? Dye(colour, job.Dye, shade) : colour;

                    // The emblem is laid over the dyed texel but blends against the undyed cloth
                    // colour, so the figure's shading ignores the disc beneath it.
                    painted[row * size + col] = art != null && pattern.HasEmblem
                        ? Emblem(stamped, colour, shade, art, on - job.Centre, job.Radius)
                        : stamped;
                }
            return painted;
        }

        // Where the sail is dyed at all: stripes against the cloth's own bounds, quarters against
        // its split, and the border and the emblem's disc against its shape.
        private static bool Dyed(Job job, float x, float y, Vector2 on)
        {
            switch (job.Pattern.Kind)
            {
                // Stripes are measured against the cloth's box, not the whole texture, so they
                // stay even whatever the cut.
                case KwSailPattern.Upright: return Band((x - job.Box.xMin) / job.Box.width, job.Pattern.Count);
                case KwSailPattern.Across: return Band((y - job.Box.yMin) / job.Box.height, job.Pattern.Count);
                // This picks the two diagonal quarters: left with upper, and right with lower.
                case KwSailPattern.Quarters: return (x < job.Split.x) == (y >= job.Split.y);
                case KwSailPattern.Border: return KwSailFrame.Inside(job.Edge, on) < job.Border;
                case KwSailPattern.Emblem: return (on - job.Centre).sqrMagnitude < job.Radius * job.Radius;
                default: return false;
            }
        }

        // a range cut into `stripes` runs with a space either side of each; the runs are the odd slots
        private static bool Band(float t, int stripes)
        {
            // Example: with 3 stripes there are 7 slots, and slots 1, 3 and 5 are dyed. The cap at
            // 2 × stripes keeps t = 1 in the last space.
            var n = Mathf.Min((int)(t * (2 * stripes + 1)), 2 * stripes);
            return n % 2 == 1;
        }

        // the dye's colour at this texel's brightness, with a little of the cloth's own left in
        private static Color32 Dye(Color32 own, Color32 dye, float shade)
        {
            return new Color32(
                Mix(dye.r * shade, own.r, Kept), Mix(dye.g * shade, own.g, Kept), Mix(dye.b * shade, own.b, Kept),
                own.a);
        }

        private static Color32 Emblem(Color32 texel, Color32 own, float shade, KwEmblemArt art,
            Vector2 off, float radius)
        {
            // where on the emblem this texel is: the picture fits inside the sail's middle circle
            // at its own proportions, so an emblem is never stretched
            var vertical = ArtShare * radius / Mathf.Sqrt(1f + art.Aspect * art.Aspect);
            var horizontal = vertical * art.Aspect;
            var u = (off.x / horizontal + 1f) * 0.5f;
            var v = (off.y / vertical + 1f) * 0.5f;
            if (u < 0f || u >= 1f || v < 0f || v >= 1f) return texel;

            var pixel = art.At(u, v);
            var blend = pixel.a / 255f;
            // Pixels at almost no coverage are skipped, so a faint fringe leaves the cloth
            // untouched.
            if (blend <= 0.01f) return texel;

            // the figure takes the cloth's shading like the dye does
            var stamped = new Color32(
                Mix(pixel.r * shade, own.r, 0.09f), Mix(pixel.g * shade, own.g, 0.09f),
                Mix(pixel.b * shade, own.b, 0.09f), own.a);
            return Color32.Lerp(texel, stamped, blend);
        }

        private static byte Mix(float colour, byte own, float kept)
        {
            return (byte)Mathf.Clamp(Mathf.Round(colour * (1f - kept) + own * kept), 0f, 255f);
        }

        private static float Lightness(Color32 c)
        {
            return 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
        }

        // the mean lightness of the cloth's opaque texels, so shading is judged against the cloth
        // rather than against some fixed notion of light
        private static float Mean(Color32[] cloth)
        {
            var sum = 0d;
            var n = 0;
            foreach (var c in cloth)
                if (c.a >= 128) { sum += Lightness(c); n++; }
            // A cloth with no opaque texels, or only black ones, falls back to 128, so the
            // division for shade never divides by zero.
            return n > 0 && sum > 0d ? (float)(sum / n) : 128f;
        }
    }
}
