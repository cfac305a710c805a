using UnityEngine;

namespace Broadside {

    /// What one opening is asked for, read off the arrangement: which window or doorway to
    /// make, whether it fills, where it sits, and what it wears.

    public sealed class KwOpeningAsk {
        public const string Fill = "fill";
        public const string Shape = "shape";
        public const string Width = "width";
        public const string Height = "height";
        public const string Sill = "sill";
        public const string Frame = "frame";
        public const string Cover = "cover";

        public bool Filled { get; set; }
        public string Kind { get; set; } = "square";
        public float Wide { get; set; } = 0.6f;

        /// Round and square openings are as high as they are wide; the others use this.

        public float Tall { get; set; } = 0.6f;

        /// How far its sill stands above the floor the site stands on.

        public float Above { get; set; } = PortSill;
        public string Framed { get; set; } = "plain";
        public string Covered { get; set; } = "none";
        /// <summary>
        /// A square or round opening is given its width as height and ignores Tall.
        /// </summary>
        public float High => Kind is "round" or "square" ? Wide : Tall;

        /// <summary>
        /// A shallow copy, which is enough while every field is a value or a string.
        /// </summary>
        public KwOpeningAsk Copy() => (KwOpeningAsk)MemberwiseClone();

        /// The default sill on a hull side: 0.5 m up.
        public const float PortSill = 0.50f;

        /// The default sill on a cabin's wall: 1 m up.
        public const float CabinSill = 1.00f;

        public static KwOpeningAsk Of(KwOpening o, float? floor = null) => new() {
            Kind = o.Shape,
            Wide = o.Width,
            Tall = o.Height,
            Above = o.Sill - floor.GetValueOrDefault(),
            Framed = o.Frame,
            Covered = o.Cover
        };

        /// The form that holds one type's arrangement: its own fields, and the sill above whatever
        /// floor the site stands on.

        public KwPartValues Values(float sill) {
            KwPartValues values = new KwPartValues
            {
                [Fill] = Filled ? "1" : "0",
                [Shape] = Kind
            };
            values.Set(Width, Wide);
            values.Set(Height, Tall);
            values.Set(Sill, sill);
            values[Frame] = Framed;
            values[Cover] = Covered;
            return values;
        }

        /// The width and height as the form read them — whichever fields this shape actually has,
        /// which is why the previous one is passed too: the fixed ones read back as themselves, so
        /// what they have is what they held.

        public static KwOpening Made(KwOpening was, KwPartValues values, float? floor,
            bool keepSill) {
            string kind = values[Shape];
            float wide = values.Number(Width, was.Width);
            // Only "square" is forced to its width here; "round" reads Height from the form,
            // unlike High.
            float tall = kind == "square" ? wide : values.Number(Height, was.Height);
            // The form holds the sill above the floor; adding the floor back gives the stored
            // height. A missing field keeps the old offset.
            float sill = keepSill ? was.Sill : floor.GetValueOrDefault() + values.Number(Sill, was.Sill - floor.GetValueOrDefault());
            return was.With(kind, was.U, sill, wide, tall, values[Frame], values[Cover]);
        }

        /// Whether the arrangement fills its slots, reading the form back.

        public static bool Fills(KwPartValues values) => values[Fill] == "1";

        public override string ToString()
            => $"{(Filled ? Fill : "keep")} {Kind} {Wide:0.##}x{High:0.##} sill+{Mathf.Round(Above * 100f) / 100f} {Framed} {Covered}";
    }
}
