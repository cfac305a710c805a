using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Where a mast's sails sit, and how big: one place for the ghost and the finished mast to agree on.
    /// </summary>
    public sealed class KwSailLayout
    {
        /// <summary>How full the cloth looks, 0 to 1.</summary>
        public float Fill { get; set; } = 1f;

        public KwSailLayout(KwSailSpec spec)
        {
            Spec = spec;
            Mast = spec.Mast;
            // The radius is 0.05 + 0.012 per unit of mast, kept between 0.08 and 0.26; a 10 mast
            // gives 0.17.
            Radius = RadiusOf(Mast);
            // Fore and aft sails always use tier 0 for the spar, whatever tier they carry.
            Spar = KwSailFit.Spar(Mast, spec.Square ? spec.Tier : 0);
            At = spec.Fastened;
            // A 10 mast gives 1.75; the result is kept between 0.5 and 2.2.
            Side = Mathf.Clamp(0.14f * Mast + 0.35f, 0.5f, 2.2f);
        }

        public static float RadiusOf(float mast)
        {
            return Mathf.Clamp(0.05f + 0.012f * mast, 0.08f, 0.26f);
        }

        public static List<KwSailLayout> Of(KwMastSpec mast)
        {
            List<KwSailLayout> layout = new List<KwSailLayout>();
            foreach (KwSailSpec sail in mast.Sails)
            {
                layout.Add(new KwSailLayout(sail));
            }
            return layout;
        }

        public KwSailSpec Spec { get; }
        public float Mast { get; }
        public float Radius { get; }
        public float Spar { get; }
        /// <summary>Where the sail is fastened up the mast.</summary>
        public float At { get; }
        public float Side { get; }
        public bool Square => Spec.Square;
        public float Width => Spec.Width;
        public float Height => Spec.Height;

        /// <summary>How far out from the mast's axis a square sail's yard sits.</summary>
        public float YardX => Radius + Spar;

        /// <summary>Where the sail's own cloth hangs.</summary>
        public Vector3 ClothOrigin
        {
            get
            {
                // A square sail hangs in front of its yard, below the fastening; a fore and aft
                // sail hangs behind the mast, above it.
                return Square
                    ? new Vector3(YardX, 0f, At - Spar - 0.02f)
                    : new Vector3(-(Radius + 0.05f), 0f, At + Spar + 0.02f);
            }
        }

        /// <summary>Where the sail's block sits.</summary>
        public Vector3 Block => new Vector3((Square ? 1f : -1f) * (Radius + 0.07f), 0f, Square ? At + 0.23f : Spec.Top + 0.08f);

        /// <summary>A factor that grows with how high up the mast the sail is fastened.</summary>
        public float Aloft => 1f + Mathf.Clamp01((At - 4f) / 12f) / 3f;

        /// <summary>The UV round this sail was cut with, once it has been dressed.</summary>
        public KwJibUv? Uv { get; set; }

        /// <summary>How deep the cloth bellies at a height, scaled by how full it is.</summary>
        public float BellyAt(float h)
        {
            // An empty sail keeps 12% of its belly. The depth grows 1.4 per unit of height and
            // stops at the width; for example width 3 at height 1 gives 0.17 × 1.4 = 0.238 when
            // full.
            return 0.17f * Mathf.Min(Width, h * 1.4f) * Mathf.Lerp(0.12f, 1f, Fill);
        }

        /// <summary>Where the sheets gather the foot in, however spread it hangs.</summary>
        public float Bundle(float f)
        {
            // Zero once fully spread (f = 1); a height of 5 gives 0.32 × (1 - f), kept between
            // 0.15 and 0.4.
            return (1f - f) * Mathf.Clamp(0.04f * Height + 0.12f, 0.15f, 0.4f);
        }

        /// <summary>Half the foot's width where it is gathered in.</summary>
        public float Bags(float f)
        {
            // Never more than 3, however tall the sail.
            return Mathf.Min((1f - f) * 0.42f * Height, 3f);
        }
    }
}
