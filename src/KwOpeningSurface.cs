using UnityEngine;

namespace Broadside;

/// <summary>
/// A surface an opening's ring is cut on, so an opening is a hole through it
/// rather than a shape floating beside it. Points on it are given as
/// <i>u</i> along, <i>z</i> up and a depth out of it.
/// </summary>
public abstract class KwOpeningSurface
{
    protected KwOpeningSurface(string wall) => Wall = wall;

    /// <summary>The wall's name in the slab string.</summary>
    public string Wall { get; }

    /// <summary>How far a hole goes through this surface, in metres.</summary>
    public abstract float Thick { get; }

    /// <summary>How far the skin's outer surface stands proud of the wall's, in metres.</summary>
    public abstract float Proud { get; }

    /// <summary>The point at <paramref name="u"/> along, <paramref name="z"/> up, with <paramref name="depth"/> added along <see cref="Out"/>.</summary>
    public abstract Vector3 Point(float u, float z, float depth);

    /// <summary>The span up the surface at <paramref name="u"/> along.</summary>
    public abstract (float Low, float High) Range(float u);

    /// <summary>The whole run along the surface, end to end.</summary>
    public abstract (float First, float Last) Reach { get; }

    /// <summary>
    /// The surface's outward normal at <paramref name="u"/>, <paramref name="z"/>,
    /// turned to the side its depth points to.
    /// </summary>
    public virtual Vector3 Out(float u, float z)
    {
        // The normal comes from central differences 0.02 either side, then is turned to face the
        // side that positive depth moves to.
        var along = Point(u + .02f, z, 0f) - Point(u - .02f, z, 0f);
        var normal = Vector3.Cross(Point(u, z + .02f, 0f) - Point(u, z - .02f, 0f), along).normalized;
        var ahead = Point(u, z, .05f) - Point(u, z, 0f);
        return Vector3.Dot(normal, ahead) >= 0f ? normal : -normal;
    }

    /// <summary>The surface's upward tangent at <paramref name="u"/>, <paramref name="z"/>.</summary>
    public Vector3 Up(float u, float z)
    {
        var out_ = Out(u, z);
        return Vector3.ProjectOnPlane(Point(u, z + .02f, 0f) - Point(u, z - .02f, 0f), out_).normalized;
    }

    /// <summary>The surface's run-along direction at <paramref name="u"/>, <paramref name="z"/>.</summary>
    public Vector3 Along(float u, float z)
    {
        var out_ = Out(u, z);
        return Vector3.ProjectOnPlane(Point(u + .02f, z, 0f) - Point(u - .02f, z, 0f), out_).normalized;
    }

    /// <summary>
    /// A point of an opening's own ring carried onto this surface: up from the
    /// opening's sill along the surface, then along it from the opening's middle.
    /// </summary>
    public Vector2 Fit(KwOpening o, Vector2 own)
    {
        // The rise is measured from the sill along the surface first, then the run from the middle
        // at that height, so the order changes where a corner lands.
        var up = Upright(o.U, o.Sill, own.y - o.Sill);
        return new Vector2(Run(up.x, up.y, own.x - o.U), up.y);
    }

    /// <summary>Up the surface at <paramref name="u"/>, <paramref name="metres"/> along <see cref="Up"/>.</summary>
    public virtual float Rise(float u, float z, float metres) => z + metres;

    /// <summary>
    /// Up the surface at <paramref name="u"/> from <paramref name="z"/>, <paramref name="metres"/>
    /// along where it runs, and where along that ends.
    /// </summary>
    public virtual Vector2 Upright(float u, float z, float metres) => new(u, Rise(u, z, metres));

    /// <summary>
    /// Along the surface at <paramref name="z"/> from <paramref name="u"/>, <paramref name="metres"/> along
    /// where it runs.
    /// </summary>
    public virtual float Run(float u, float z, float metres) => u + metres;

    /// <summary>The metres along the surface between <paramref name="u0"/> and <paramref name="u1"/> at <paramref name="z"/>.</summary>
    public virtual float Metres(float u0, float u1, float z) => u1 - u0;
}
