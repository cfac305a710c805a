using System;
using UnityEngine;

namespace Broadside
{
    // One rudder build: its name and materials, its blade outline, its looks,
    // and the builders for its fixed parts and its blade.
    public sealed class KwRudderTier
    {
        private float waterline = float.NaN;

        public KwRudderTier(string biome, string name, string materials, Vector2[] edge)
        {
            Biome = biome;
            Name = name;
            Label = name + " (" + materials + ")";
            Edge = edge;
        }
        public string Biome { get; }
        public string Prefab => "KW_rudder_" + Biome;
        public string Name { get; }
        public string Label { get; }
        public Vector2[] Edge { get; }

        // The outline height that holds nearly all of its area below it.
        public float Waterline
        {
            get
            {
                if (!float.IsNaN(waterline))
                {
                    return waterline;
                }
                // Found once on first use and kept; 0.96 of the outline's area lies below it.
                return waterline = KwRudderSpan.Wet(Edge, 0.96f);
            }
        }
        public string Made { get; set; } = "";
        public KwLook Wood { get; set; }

        // The steering gear's rods, if any, and its iron.
        public KwLook? Rod { get; set; }
        public KwLook Fitting { get; set; } = KwLook.Iron;

        public float Steering { get; set; } = 1f;

        public float StockRadius { get; set; } = 0.065f;
        public float BladeHalf { get; set; } = 0.045f;
        public System.ValueTuple<string, int>[] Recipe { get; set; } = Array.Empty<System.ValueTuple<string, int>>();

        /// <summary>
        /// The stock thickens with the thicker of the fit and the blade's span.
        /// </summary>
        public float Stock(KwRudderFit fit) => StockRadius * Mathf.Max(fit.Thick, Span(fit).Thick);
        /// <summary>
        /// The pivot stands 0.025 fore of the stock's surface.
        /// </summary>
        public Vector3 Pivot(KwRudderFit fit) => new Vector3(-(Stock(fit) + 0.025f), 0f, 0f);

        // Builders for the fixed parts and the blade.
        public Action<KwRudderKit> Fixed { get; set; } = _ => { };
        public Action<KwRudderKit> Blade { get; set; } = _ => { };
        public KwRudderKit Build(KwRudderFit fit, KwRudderLay? lay = null)
        {
            // Fixed parts, then the blade, then the deck gear, into one kit.
            KwRudderKit k = new KwRudderKit(this, fit, null, lay);
            Fixed(k);
            Blade(k);
            KwRudderLinkShapes.Deck(k);
            return k;
        }

        // The span the blade takes at a fit, under an optional ceiling, and
        // the longest aft reach of the outline.
        public KwRudderSpan Span(KwRudderFit fit, float ceiling = float.MaxValue) => new KwRudderSpan(this, fit, ceiling);
        public float Longest()
        {
            float longest = 0f;
            foreach (Vector2 p in Edge)
            {
                longest = Mathf.Max(longest, p.y);
            }
            return longest;
        }
    }
}
