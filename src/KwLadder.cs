using System.Globalization;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A hung ladder's mesh: two rails and rungs between them at a fixed
    /// spacing. The length, between <see cref="MinLength"/> and
    /// <see cref="MaxLength"/>, is saved as text so the mesh can be rebuilt
    /// from it.
    /// </summary>
    public static class KwLadder
    {
        /// <summary>Distance between the ladder's rungs, in metres.</summary>
        public const float Rung = 0.3f;

        /// <summary>The shortest ladder, in metres.</summary>
        public const float MinLength = 0.6f;

        /// <summary>The longest ladder, in metres.</summary>
        public const float MaxLength = 6f;

        /// <summary>Half the distance between the rails.</summary>
        private const float Half = 0.22f;

        /// <summary>How far the rails stand off the side.</summary>
        private const float Off = 0.03f;

        /// <summary>The rails' thickness.</summary>
        private const float Rail = 0.07f;

        /// <summary>How far the rails reach past the top end.</summary>
        private const float RailTop = 0.1f;

        /// <summary>How far below the top end the top rung stands.</summary>
        private const float TopRung = -0.1f;

        /// <summary>The prefix of a saved length: "ladder|&lt;length&gt;", in the
        /// invariant culture.</summary>
        private const string Tag = "ladder|";

        /// <summary>A saved length, as the prefab name and the actions read it.</summary>
        public static string Save(float length)
        {
            // Two decimals in the invariant culture, so a comma-decimal locale cannot break the
            // read back.
            return Tag + length.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>A saved length, if it is a ladder's and within the lengths
        /// allowed (with half a metre of slack).</summary>
        public static bool TryLength(string saved, out float length)
        {
            length = 0f;
            // The upper end has half a metre of slack over MaxLength; the lower end has none.
            return saved.StartsWith(Tag)
                && float.TryParse(saved.Substring(Tag.Length),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out length)
                && length >= MinLength && length <= MaxLength + 0.5f;
        }

        /// <summary>The mesh of a ladder's saved size, or none.</summary>
        public static Mesh Build(string saved)
        {
            return TryLength(saved, out float length) ? Mesh(length) : null;
        }

        /// <summary>The mesh of a ladder of the given length.</summary>
        public static Mesh Mesh(float length)
        {
            MeshBuilder builder = new MeshBuilder(Vector3.zero);
            Shape(builder, length);
            return builder.ToMesh("KW_gen_ladder");
        }

        /// <summary>
        /// The rails, from the length below the top end to just above it, and
        /// the rungs a fixed step apart from the bottom up to the top rung.
        /// </summary>
        public static void Shape(MeshBuilder b, float length)
        {
            foreach (float x in new[] { -Half, Half })
            {
                // The rails stand Off out from the face and run from the bottom to RailTop above
                // the top end.
                Solid.Box(b, new Vector3(Off, x - Off, -length),
                    new Vector3(Off + Rail, x + Off, RailTop));
            }
            // The rungs, centred between the rails, up to the top rung with a
            // little slack.
            float center = 0.065f;
            // From one step above the bottom up to 9 cm below the top. For 0.6 m, rungs fall at
            // -0.3 only; the float sum may lose one near the end.
            for (float v = -length + Rung; v <= -0.09f; v += Rung)
            {
                // Centred on the rails' middle: Off plus half of Rail is 0.065.
                Solid.Log(b, new Vector3(center, -Half, v), new Vector3(center, Half, v),
                    0.022f, 6);
            }
        }
    }
}
