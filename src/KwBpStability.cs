using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// A rough reading of a ship's initial stability from its hull slices: the
/// height of the centre of buoyancy, the metacentre above it, the height of the
/// ship's weight, and the roll period they give.
public sealed class KwBpStability {
    /// The rolling periods that bound a sailing hull's reading, in seconds.
    private const float Stiff = 3f;
    private const float Tender = 5.5f;

    /// The least metacentric height that still counts as upright, in metres.
    private const float Least = 0.01f;
    private const float Gravity = 9.81f;

    /// The height of the centre of buoyancy, in metres.
    public float Buoyancy { get; private set; }

    /// The metacentre above the buoyancy centre, in metres.
    public float Metacentre { get; private set; }

    /// The height of the ship's centre of weight, in metres.
    public float Weight { get; private set; }

    /// The metacentre above the weight, in metres: how upright the ship is.
    public float Height => Buoyancy + Metacentre - Weight;

    /// Seconds per full roll, 0 when the ship would capsize.
    public float Period { get; private set; }

    /// The word for the period.
    public string Word =>
        Period <= 0 ? "will capsize" : Period < Stiff ? "stiff" :
        Period < Tender ? "steady" : "tender";

    /// Reads the stability from the hull's slices, wet up to the waterline.
    public static KwBpStability Of(List<KwHullSlice> slices, KwBpHull hull, float waterline,
        KwShipWeight weight) {
        float volume = 0f;
        float buoyancy = 0f;
        float inertia = 0f;
        foreach (KwHullSlice slice in slices) {
            float area = KwSectionMath.Wet(slice.Shape, 0f, 1f, waterline, out Vector2 centre)
                         * slice.Length;
            volume += area;
            buoyancy += area * centre.y;
            // Each slice adds the breadth cubed over twelve times its length, the waterplane's
            // second moment about the centreline.
            inertia += slice.Breadth * slice.Breadth * slice.Breadth / 12f * slice.Length;
        }
        // A hull with no wet volume has no reading.
        if (volume <= 0.0001f) return None;
        KwBpStability stability = new KwBpStability {
            Buoyancy = buoyancy / volume,
            Metacentre = inertia / volume,
            Weight = weight.Centre.y,
        };
        // The roll radius is taken from a solid block of the hull's beam and depth.
        float swing = Mathf.Sqrt((hull.Beam * hull.Beam + hull.Depth * hull.Depth) / 12f);
        float height = stability.Height;
        // Below one centimetre of metacentric height the period is 0, which Word reads as
        // capsizing.
        stability.Period = height < Least ? 0f : 2f * Mathf.PI * swing / Mathf.Sqrt(Gravity * height);
        return stability;
    }

    /// The reading a ship with no hull to read has.
    public static readonly KwBpStability None = new KwBpStability();
}
