/*
 * Holds a hull's beam, height and keel half-width, and turns them to and from short text. A frame
 * taken from a preset with the standard 0.15 m keel half is written as its preset number. Any
 * other frame is written as beam x height, with the keel's full width added when the keel is not
 * standard. Same compares the sizes within small tolerances and ignores Size.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Broadside
{
    // The size of a ship's hull: its beam, its height and the half-width of its keel.
    public readonly struct KwFrame
    {
        /// <summary>
        /// TryParse accepts values up to 0.01 past each bound.
        /// </summary>
        public const float MinBeam = 1.5f;
        public const float MaxBeam = 14f;
        public const float MinHeight = 0.8f;
        public const float MaxHeight = 10f;

        public KwFrame(float beam, float height, int size = 0, float keelHalf = 0.15f)
        {
            Beam = beam;
            Height = height;
            // The preset number is kept only with the standard keel; any other keel makes the
            // frame custom, including one made by OnKeel.
            Size = Mathf.Abs(keelHalf - 0.15f) < 0.005f ? size : 0;
            KeelHalf = keelHalf;
        }

        public float KeelHalf { get; }

        public KwFrame OnKeel(float keelHalf) => new KwFrame(Beam, Height, Size, keelHalf);

        public float Beam { get; }
        public float Height { get; }

        // The preset a frame was taken from, or zero
        public int Size { get; }

        public static KwFrame Preset(int size) => KwJoints.Preset(size);
        public bool Same(KwFrame other)
            => Mathf.Abs(Beam - other.Beam) < 0.01f
            && Mathf.Abs(Height - other.Height) < 0.01f
            && Mathf.Abs(KeelHalf - other.KeelHalf) < 0.005f;
        public override string ToString()
        {
            if (Size > 0)
            {
                return Size.ToString(CultureInfo.InvariantCulture);
            }
            string text = KwFrame.F(Beam) + "x" + KwFrame.F(Height);
            if (!(Mathf.Abs(KeelHalf - 0.15f) < 0.005f))
            {
                // The keel is written as its full width: half 0.2 with beam 4 and height 2.5 gives
                // 4x2.5x0.4.
                return text + "x" + KwFrame.F(KeelHalf * 2f);
            }
            return text;
        }

        /// <summary>
        /// Unlike ToString, this uses the current culture, so the decimal separator follows the
        /// user's locale.
        /// </summary>
        public string Label
            => string.Format("{0:0.##} m wide, {1:0.##} m tall", Beam, Height);

        private static string F(float value)
            => value.ToString("0.##", CultureInfo.InvariantCulture);

        public static bool TryParse(string text, out KwFrame frame)
        {
            frame = default(KwFrame);

            // A bare integer is a preset number from 1 to 7.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int preset))
            {
                if (preset < 1 || preset > 7)
                {
                    return false;
                }
                frame = KwFrame.Preset(preset);
                return true;
            }
            string[] parts = text.Split(new char[]
            {
                'x'
            });
            // The third part is a full keel width; without one, this gives the standard 0.15 half.
            float keelHalf = 0.3f;
            if ((parts.Length != 2 && parts.Length != 3) || (!KwFrame.Num(parts[0], out float beam) || !KwFrame.Num(parts[1], out float height)) || (parts.Length == 3 && !KwFrame.Num(parts[2], out keelHalf)))
            {
                return false;
            }
            frame = new KwFrame(beam, height, 0, keelHalf / 2f);
            // The beam and height ranges are checked with 0.01 of slack.
            return beam >= 1.49f && beam <= 14.01f && height >= 0.79f && height <= 10.01f;
        }

        private static bool Num(string text, out float value)
            => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
