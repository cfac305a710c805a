using System.Collections.Generic;
using UnityEngine;

namespace Broadside;


/// <summary>
/// The meshes of what a mast carries: nest, top, rungs and pennant staff.
/// </summary>
public static class KwMastTopShapes
{
    /// <summary>
    /// How thick a nest's floor and a top's deck are.
    /// </summary>
    const float Floor = 0.08f, TopFloor = 0.1f;

    /// <summary>
    /// Thickness of the posts and rails.
    /// </summary>
    const float Post = 0.03f;

    /// <summary>
    /// The rungs are spaced this far apart up the mast.
    /// </summary>
    const float PegEvery = 0.38f;

    /// <summary>
    /// Each rung sticks out this far past the mast's radius on either side.
    /// </summary>
    const float PegOut = 0.16f;

    /// <summary>
    /// Everything the mast's tops add to its mesh.
    /// </summary>
    public static void Shape(MeshBuilder b, KwMastSpec mast)
    {
        var tops = mast.Tops;
        if (tops.Nest) Nest(b, mast.Mast, tops.NestAt);
        if (tops.HasTop) Top(b, mast, tops);
        // The rungs stop just below the highest of the nest and the top, whichever is higher.
        if (tops.Any) Pegs(b, mast.Mast, tops.Highest);
        if (tops.HasPennant) Staff(b, mast.Mast, tops.StaffTop(mast.Mast));
    }

    /// <summary>
    /// A nest: a round floor, eight posts round its rim with two rails, and
    /// brackets beneath.
    /// </summary>
    static void Nest(MeshBuilder b, float mast, float at)
    {
        float half = KwMastTops.NestRadius(mast), rim = half - 0.04f;
        Slab(b, Circle(half, 16), at - Floor, at);
        for (int i = 0; i < 8; i++)
        {
            // The 22.5° offset sets the posts between the floor's sixteen points rather than on
            // them. The rim is pulled in by 0.04 so the posts stand inside the edge.
            var p = Round(i * 45f + 22.5f, rim);
            Solid.Log(b, p + new Vector3(0, 0, at), p + new Vector3(0, 0, at + 1f), Post);
        }

        // Two rails round the posts.
        foreach (float rail in new[] { at + 0.5f, at + 1f })
            KwRound.Ring(b, new Vector3(0, 0, rail), Vector3.forward, rim, Post);

        // Four brackets under the floor.
        Brackets(b, mast, at - Floor, 0.75f * half, 45f);
    }

    /// <summary>
    /// A top's deck over its outline, railed on a square top and walled on a
    /// round one, and braced to the mast beneath.
    /// </summary>
    static void Top(MeshBuilder b, KwMastSpec mast, KwMastTops tops)
    {
        float at = tops.TopAt;
        var outline = Outline(mast, tops);
        Slab(b, outline, at - TopFloor, at);
        // Any value other than 1 is walled; the constructor allows only 1 or 2 here.
        if (tops.Top == 1) Rail(b, outline, at); else Wall(b, outline, at);

        // Two beams under the deck, one to each side of the mast.
        float r = KwMastTops.RadiusAt(mast.Mast, at), away = outline[outline.Count / 2].x;
        foreach (float s in new[] { -(r + 0.07f), r + 0.07f })
            Solid.Box(b, new Vector3(Mathf.Min(away, outline[0].x), s - 0.05f, at - TopFloor - 0.12f),
                (new Vector3(Mathf.Max(away, outline[0].x), s + 0.05f, at - TopFloor)));

        // And two brackets from the mast up to the beams.
        Brackets(b, mast.Mast, at - TopFloor - 0.12f, 0.7f * Mathf.Abs(away),
            KwMastTops.TopWay(mast) < 0f ? 180f : 0f, 2);
    }

    /// <summary>
    /// A top's deck outline, starting at the mast's side and reaching out the way
    /// <see cref="KwMastTops.TopWay"/> gives: a rectangle on a square top, a
    /// half-circle on a round one.
    /// </summary>
    public static List<Vector2> Outline(KwMastSpec mast, KwMastTops tops)
    {
        // The outline opens from the mast's far side: plus sits just inside the mast on the side
        // opposite way, so the deck overlaps the mast by 0.02.
        float way = KwMastTops.TopWay(mast);
        float half = KwMastTops.TopHalf(mast.Mast), out_ = 1.2f * half;
        float plus = -way * (KwMastTops.RadiusAt(mast.Mast, tops.TopAt) - 0.02f);

        var rim = new List<Vector2> { new(plus, -half) };
        if (tops.Top == 1)
        {
            // The square outline is open on the mast side. The slab closes it by wrapping back to
            // the first point, while Rail leaves that side without a rail.
            rim.AddRange(new[] { new Vector2(plus + way * out_, -half), new Vector2(plus + way * out_, half), new Vector2(plus, half) });
            return rim;
        }

        // A half-circle.
        for (int i = 1; i <= 12; i++)
        {
            // i runs from 1 to 12, so the curve ends at angle π, which is (plus, half), the mirror
            // of the first point.
            float e = Mathf.PI * i / 12f;
            rim.Add(new Vector2(plus + way * out_ * Mathf.Sin(e), -half * Mathf.Cos(e)));
        }

        return rim;
    }

    /// <summary>
    /// A square top's rail: posts along each edge of its outline and two rails
    /// between them.
    /// </summary>
    static void Rail(MeshBuilder b, List<Vector2> rim, float at)
    {
        for (int i = 0; i + 1 < rim.Count; i++)
        {
            var from = rim[i];
            var to = rim[i + 1];
            // Each edge gets one post at least every 0.6; an edge 1.3 long gets 3 runs, which is 4
            // posts.
            int runs = Mathf.Max(1, Mathf.CeilToInt((to - from).magnitude / 0.6f));
            // Both ends get a post, so a corner shared by two edges gets one post from each.
            for (int j = 0; j <= runs; j++)
            {
                var p = Vector2.Lerp(from, to, j / (float)runs);
                Solid.Log(b, new Vector3(p.x, p.y, at), new Vector3(p.x, p.y, at + KwMastTops.TopRail), Post);
            }

            // Two rails along each edge.
            foreach (float rail in new[] { at + 0.45f, at + KwMastTops.TopRail })
                Solid.Log(b, new Vector3(from.x, from.y, rail), new Vector3(to.x, to.y, rail), Post);
        }
    }

    /// <summary>
    /// A round top's rail made as a curved wall, so the half-round's curve reads.
    /// </summary>
    static void Wall(MeshBuilder b, List<Vector2> rim, float at)
    {
        for (int i = 0; i + 1 < rim.Count; i++)
        {
            var from = rim[i];
            var to = rim[i + 1];
            var q = new List<Vector3>
            {
                new(from.x, from.y, at), new(to.x, to.y, at),
                new(to.x, to.y, at + 0.65f), new(from.x, from.y, at + 0.65f),
            };
            b.Polygon(q, Solid.Planar(q));
            Solid.Log(b, new Vector3(from.x, from.y, at + 0.65f), new Vector3(to.x, to.y, at + 0.65f), 0.035f);
        }
    }

    /// <summary>
    /// Braces from the mast below up to under a floor: four round it, or two
    /// either side of the angle <paramref name="from"/>.
    /// </summary>
    static void Brackets(MeshBuilder b, float mast, float under, float reach, float from, int count = 4)
    {
        // The braces land 0.7 below the floor and take the mast's thinner radius at that point, so
        // they meet its surface.
        float landsAt = under - 0.7f;
        float r = KwMastTops.RadiusAt(mast, landsAt);
        for (int i = 0; i < count; i++)
        {
            // Two braces sit 40° to either side of from; four are spread 90° apart starting at
            // from.
            float e = count == 4 ? from + 90f * i : from + (i == 0 ? -40f : 40f);
            Solid.Log(b, Round(e, r) + new Vector3(0, 0, landsAt), Round(e, reach) + new Vector3(0, 0, under), 0.035f);
        }
    }

    /// <summary>
    /// Rungs through the mast from near the deck to just below the highest thing
    /// carried, to climb by.
    /// </summary>
    static void Pegs(MeshBuilder b, float mast, float highest)
    {
        // A mast whose highest device sits at 0.65 or lower gets no rungs.
        for (float at = 0.45f; at < highest - 0.2f; at += PegEvery)
        {
            float reach = KwMastTops.RadiusAt(mast, at) + PegOut;
            Solid.Log(b, new Vector3(0, -reach, at), new Vector3(0, reach, at), 0.024f);
        }
    }

    /// <summary>
    /// The staff above the masthead that carries the pennant.
    /// </summary>
    static void Staff(MeshBuilder b, float mast, float top)
    {
        // The staff starts 0.07 above the masthead, so it stands clear of the mast's end cap.
        KwRound.Taper(b, new Vector3(0, 0, mast + 0.07f), new Vector3(0, 0, top), 0.035f, 0.022f);

        // A button of turned wood at the truck, under the cloth.
        KwRound.Taper(b, new Vector3(0, 0, top), new Vector3(0, 0, top + 0.05f), 0.05f, 0.05f, 8);
    }

    /// <summary>
    /// A solid slab: an outline at each of two levels, both faces and the edges.
    /// </summary>
    public static void Slab(MeshBuilder b, List<Vector2> outline, float low, float high)
    {
        var top = outline.ConvertAll(p => new Vector3(p.x, p.y, high));
        var bottom = outline.ConvertAll(p => new Vector3(p.x, p.y, low));
        b.Polygon(top, top.ConvertAll(p => new Vector2(p.x, p.y) * 0.5f));
        b.Polygon(bottom, bottom.ConvertAll(p => new Vector2(p.x, p.y) * 0.5f));
        for (int i = 0; i < outline.Count; i++)
        {
            // The last side wraps back to the first point, so an open outline is closed here.
            int j = (i + 1) % outline.Count;
            var side = new List<Vector3> { bottom[i], bottom[j], top[j], top[i] };
            b.Polygon(side, Solid.Planar(side));
        }
    }

    /// <summary>
    /// A circle of <paramref name="points"/> about the origin at the deck.
    /// </summary>
    public static List<Vector2> Circle(float radius, int points)
    {
        var outline = new List<Vector2>();
        for (int i = 0; i < points; i++)
        {
            var p = Round(360f * i / points, radius);
            outline.Add(new Vector2(p.x, p.y));
        }

        return outline;
    }

    /// <summary>
    /// Angles are measured in the deck plane from +x toward +y, with z as height.
    /// </summary>
    static Vector3 Round(float degrees, float distance)
    {
        float e = degrees * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(e) * distance, Mathf.Sin(e) * distance, 0f);
    }
}
