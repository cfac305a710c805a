using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>Where an opening sits, as the shape needs it: how to draw it, what it sits on, and what the world is
/// around it.</summary>
public sealed class KwOpeningContext
{
    /// <summary>Where a line's opening's middle stands, on its own part.</summary>
    public Vector3 MiddleOf(KwLineOpening o) => Middle(o.Map.Site, o.Opening);

    public string Tool { get; set; } = "window";
    /// <summary>What lies on either side of the hull, and the lines it keeps; nothing past the shell when unsaid.</summary>
    public KwOpeningWorld World { get; set; } = new();
    /// <summary>The line the middle stands on: the site's own until a tool supplies the side's.</summary>
    public Func<KwOpeningSite, KwOpeningLine> Line { get; set; } = site => new KwOpeningLine(new() { KwPartMap.Same(site) }, false);
    /// <summary>The deck a lying opening's sill sits on, where the aim is the gizmo draws and the tool cuts from.</summary>
    public Func<KwOpeningSite, float, float, float?> Floor { get; set; } = (site, _, _) => site.Spec?.Floor;
    /// <summary>The other parts on the hull an opening pairs with.</summary>
    public Func<KwOpeningSite, List<KwPartMap>> Partners { get; set; } = _ => new();
    /// <summary>The ladders whose rungs can be stood against, off-plane from the site's and in its metres, in which rungs.</summary>
    public Func<KwOpeningSite, float, float, List<(float, float)>> Ladders { get; set; } = (_, _, _) => new();
    /// <summary>Where the opening's middle stands, from where its shape says to put it.</summary>
    public Func<KwOpeningSite, KwOpening, Vector3> Middle { get; set; } = (site, o) => site.Surface.Point(o.U, o.Sill + o.Height / 2f, 0f);
}
