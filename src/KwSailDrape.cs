using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// A square sail's cloth gathered up towards its yard in bags, and a boom-footed sail's cloth flaked
// along its boom.
public static class KwSailDrape
{
    private const int Rows = 5;
    private const int Flakes = 4;
    private const int Along = 14;
    private const int MostBags = 5;

    // Three layers of bags, one for each sheet, each with its own band of the texture.
    public static void Square(MeshBuilder b, KwSailLayout s, float f)
    {
        // Nothing is drawn when the cloth gathered in the bags is negligible.
        if (s.Bags(f) < 0.005f)
        {
            return;
        }

        float gathered = 1f - f;
        int columns = Columns(s);

        // The three layers take the top, middle and bottom thirds of the texture's gathered band,
        // each shrinking to the yard as gathered goes to nought.
        Rowed(b, columns, Rows,
            (a, t) => Bag(s, f, a, t, 1),
            (a, t) => new Vector2(a, gathered * (1f - 0.34f * t)));
        Rowed(b, columns, Rows,
            (a, t) => Bag(s, f, a, t, 0),
            (a, t) => new Vector2(a, gathered * (0.66f - 0.33f * t)));
        Rowed(b, columns, Rows,
            (a, t) => Bag(s, f, a, t, -1),
            (a, t) => new Vector2(a, gathered * 0.33f * (1f - t)));
    }

    // The foot of the gathered sail across its width.
    public static List<Vector3> Foot(KwSailLayout s, float f)
    {
        List<Vector3> points = new List<Vector3>();
        int columns = Columns(s);

        for (int c = 0; c <= columns; c++)
        {
            points.Add(Bag(s, f, (float)c / columns, 1f, 1));
        }

        return points;
    }

    // The gathered sail down one station across its width.
    public static List<Vector3> Side(KwSailLayout s, float f, float a)
    {
        List<Vector3> points = new List<Vector3>();

        for (int i = 0; i < Rows && s.Bags(f) >= 0.005f; i++)
        {
            points.Add(Bag(s, f, a, (float)i / Rows, 1));
        }

        return points;
    }

    // A point of the gathered cloth: a across the width, t down the bag. Every bag's size varies a little
    // around the even spread, and the bags swing fore and aft by which sheet they hang from.
    private static Vector3 Bag(KwSailLayout s, float f, float a, float t, int sheet)
    {
        int bags = Bags(s);
        float position = a * bags;
        float seed = Seed(s);
        // Distance to the nearer sail edge, in bags; below half a bag the edge treatment in Sag
        // applies.
        float room = Mathf.Min(a, 1f - a) * bags;
        // Kept below the count, so a = 1 falls in the last bag rather than past it.
        int i = Mathf.Min((int)position, bags - 1);
        // Where the point lies within its own bag, 0 to 1.
        float edge = position - i;
        float size = 0.92f + 0.16f * Noise(seed, i);
        float stretch = s.Bags(f) * size * (0.86f + 0.14f * sheet);
        float sag = Sag(room, edge, seed, i);
        // Swing fades to nothing within a quarter bag of either edge, so the leeches stay put.
        float half = Mathf.Clamp01(room * 4f);
        float ripple = 0.25f * t * Mathf.Sin(18.849556f * edge + 6.28f * Noise(seed, i + 23));
        // The front sheet swings forward fully, the middle a little, the back one aft.
        float swing = (0.35f * stretch + 0.04f) * sag * half
            * ((sheet == 1 ? 1f : sheet == 0 ? 0.3f : -0.6f) * Mathf.Sin(Mathf.PI * t) + ripple);
        float drop = f * s.Height;
        // Across the width from -1 to 1; belly is strongest at the centre and 0.12 of it at the
        // edges.
        float along = 2f * a - 1f;

        return new Vector3(
            s.BellyAt(drop) * 0.45f * (1f - 0.88f * along * along) + swing,
            along * s.Width / 2f,
            -drop - stretch * sag * t);
    }

    // How deep a bag hangs: near the edges of the sail almost fully, elsewhere by where in its own bag the
    // point lies.
    private static float Sag(float room, float edge, float seed, int i)
    {
        if (room < 0.5f)
        {
            return 0.85f + 0.15f * Mathf.Sin(Mathf.PI * room);
        }

        // Sag is nought at the seams between bags and deepest mid-bag, with a small ripple.
        return Mathf.Pow(Mathf.Sin(Mathf.PI * edge), 0.85f)
            * (1f + 0.08f * Mathf.Sin(12.566371f * edge + 6.28f * Noise(seed, i + 11)));
    }

    // The cloth flaked along the boom, a bump walking along each flake.
    public static void Boom(MeshBuilder b, KwSailLayout s, float f)
    {
        float gathered = s.Bundle(f);
        float share = 1f - f;

        if (gathered < 0.005f)
        {
            return;
        }

        // The unit row span is stretched over the flakes, so each flake takes four of the sixteen
        // rows.
        Rowed(b, Along, 16,
            (u, t) => Flake(s, gathered, u, t * Flakes),
            (u, t) => KwSailCanvas.FlakeUv(s, u, share * (1f - t)));
    }

    private static Vector3 Flake(KwSailLayout s, float gathered, float u, float k)
    {
        float seed = Seed(s);
        float depth = Mathf.Sin(Mathf.PI * k);
        // Alternate flakes fold to opposite sides of the boom.
        float hand = Mathf.Floor(k) % 2f == 0f ? 1f : -1f;
        float bump = (0.04f + 0.12f * gathered)
            * (0.5f + 0.5f * Mathf.Sin(6.2831855f * (2.5f * u + Noise(seed, (int)k))));

        return new Vector3(-0.05f - u * (s.Width - 0.05f),
            hand * (0.05f + 0.05f * gathered + bump) * depth,
            gathered * k / Flakes - 0.4f * bump * depth);
    }

    // A grid of quads over the unit square, each corner placed and textured by the given functions.
    private static void Rowed(MeshBuilder b, int columns, int rows, System.Func<float, float, Vector3> at,
        System.Func<float, float, Vector2> uv)
    {
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < columns; c++)
            {
                float x0 = (float)c / columns;
                float x1 = (float)(c + 1) / columns;
                float y0 = (float)r / rows;
                float y1 = (float)(r + 1) / rows;

                b.Face(new List<Vector3> { at(x0, y0), at(x1, y0), at(x1, y1), at(x0, y1) },
                    new List<Vector2> { uv(x0, y0), uv(x1, y0), uv(x1, y1), uv(x0, y1) });
            }
        }
    }

    // The number of bags across the sail, by its width.
    public static int Bags(KwSailLayout s)
    {
        // Example: a 6 m sail gets round(5.13) = 5 bags; anything under about 1.75 m still gets
        // two.
        return Mathf.Clamp(Mathf.RoundToInt(s.Width * 0.94f / 1.1f), 2, MostBags);
    }

    // Six to nine columns to every bag.
    private static int Columns(KwSailLayout s)
    {
        int bags = Bags(s);

        // Aims for columns about 0.4 m wide within that range.
        return bags * Mathf.Clamp(Mathf.CeilToInt(s.Width / bags / 0.4f), 6, 9);
    }

    // The same sail always draws the same bags.
    private static float Seed(KwSailLayout s)
    {
        return s.Width * 7.13f + s.Height * 3.71f + s.Spec.Shape * 1.3f + s.Mast * 0.77f;
    }

    private static float Noise(float seed, int i)
    {
        // A sine hash giving a repeatable value in [0, 1) for each seed and index.
        float x = Mathf.Sin(seed + i * 12.9898f) * 43758.5453f;

        return x - Mathf.Floor(x);
    }
}
