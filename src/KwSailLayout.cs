using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// The yard geometry of one sail, read by the ship mesh and by the rigging, which need the very same
/// numbers: how far the yard runs along the arm, where its lifts hang and how heavy it is. Computed from
/// the sail's own saved spec and its mast's radius.
public sealed class KwSailLayout
{
    /// <summary>How full the sail is sheeted, from slack at 0 to full at 1; full by default.</summary>
    public float Fill { get; set; } = 1f;

    /// <summary>
    /// Everything here is fixed from the spec at construction; only Fill and Uv change later.
    /// </summary>
    public KwSailLayout(KwSailSpec spec)
    {
        Spec = spec;
        Mast = spec.Mast;
        Radius = RadiusOf(Mast);
        // Only a square sail's tier reaches the spar; a fore-and-aft sail passes 0.
        Spar = KwSailFit.Spar(Mast, spec.Square ? spec.Tier : 0);
        At = spec.Fastened;
        // Mast 10 gives 1.75; below about 1.07 it holds at 0.5, from about 13.2 up at 2.2.
        Side = Mathf.Clamp(.14f * Mast + .35f, .5f, 2.2f);
    }

    /// <summary>
    /// Mast 10 gives 0.17; the floor of 0.08 holds below 2.5 and the cap of 0.26 from 17.5 up.
    /// </summary>
    public static float RadiusOf(float mast) => Mathf.Clamp(.05f + .012f * mast, .08f, .26f);

    /// The layout of every sail in a mast, in the order the mesh and the rigging share.
    public static List<KwSailLayout> Of(KwMastSpec mast)
    {
        var layouts = new List<KwSailLayout>();
        // One layout per saved sail, kept in the mast's own order, the order the mesh and the
        // rigging share.
        foreach (KwSailSpec spec in mast.Sails) layouts.Add(new KwSailLayout(spec));
        return layouts;
    }

    public KwSailSpec Spec { get; }
    public float Mast { get; }
    public float Radius { get; }
    public float Spar { get; }
    public float At { get; }
    public float Side { get; }
    public bool Square => Spec.Square;
    public float Width => Spec.Width;
    public float Height => Spec.Height;

    /// Where the mast's top joins the arm the yard hangs from, in ship units.
    public float YardX => Radius + Spar;

    /// Where the unfurled sail starts, relative to its mast's upright: a square sail at the yard's end
    /// below its fastening, a fore-and-aft sail astern of the mast and above it.
    public Vector3 ClothOrigin => Square
        ? new Vector3(YardX, 0f, At - Spar - .02f)
        : new Vector3(-(Radius + .05f), 0f, At + Spar + .02f);

    /// The point a lift is fastened to, on the mast's side: just above the fastening of a square sail,
    /// just above the top of a fore-and-aft one.
    public Vector3 Block => new Vector3((Square ? 1f : -1f) * (Radius + .07f), 0f, Square ? At + .23f : Spec.Top + .08f);

    /// The wind a sail feels grows with its height: up to a third more, rising from 4 to 16 ship units.
    public float Aloft => 1f + Mathf.Clamp01((At - 4f) / 12f) / 3f;

    /// A jib's look, borrowed by its cut; set only while a jib's layout is being built and never saved.
    public KwJibUv? Uv { get; set; }

    /// How far the sail bellies at height h, less as the fill drops.
    public float BellyAt(float h) => .17f * Mathf.Min(Width, h * 1.4f) * Mathf.Lerp(.12f, 1f, Fill);

    /// How deep the gathered canvas lies over its yard at fill f; nothing when full.
    public float Bundle(float f) => (1f - f) * Mathf.Clamp(.04f * Height + .12f, .15f, .4f);

    /// How much slack the hanging sail heaps against its mast beyond that.
    public float Bags(float f) => Mathf.Min((1f - f) * .42f * Height, 3f);
}
