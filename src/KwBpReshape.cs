using UnityEngine;

namespace Broadside;

/// <summary>
/// A blueprint reshaped as a whole: Longer then Wider then Scale reshape one blueprint
/// into the next.  Every changed piece's text must read back before the shape is accepted,
/// so a blueprint is reshaped or refused whole, never half done.
/// </summary>
public static class KwBpReshape
{
    /// <summary>The next blueprint, or null with the reason (null error: nothing to ask for).</summary>
    public static KwBlueprint Apply(KwBlueprint blueprint, KwBpShape shape, out string error)
    {
        error = shape.Refused();
        // An out-of-range shape returns null with its reason; an unchanged shape returns the same
        // blueprint with no error.
        if (error != null || shape.IsSame) { return error == null ? blueprint : null; }
        KwBlueprint next = blueprint;
        if (shape.Lengthens)
        {
            // Longer is passed as a fraction of change, 50 giving 0.5, whereas Wider is passed as
            // a factor, 50 giving 1.5.
            next = KwBpStretch.Apply(next, shape.Longer / 100f, out error);
        }
        if (next != null && shape.Widens)
        {
            next = KwBpResize.Widen(next, 1f + shape.Wider / 100f, out error);
        }
        if (next != null && shape.Scales)
        {
            // Scale is already a factor after the division; e.g. 150 gives 1.5.
            next = KwBpResize.Scale(next, shape.Scale / 100f, out error);
        }
        // The readback compares against the original blueprint, so texts made in any of the steps
        // are checked.
        if (next != null && (error = KwBpPartText.Unreadable(blueprint, next)) != null)
        {
            return null;
        }
        return next;
    }

}
