using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// A door's iron: its hinge knuckles, straps or bands with their studs, and a pull on
/// each face.
/// </summary>
public static class KwDoorIron
{
    /// <summary>Half the thickness of an iron strap, band or ring.</summary>
    private const float Iron = 0.008f;
    /// <summary>A hinge strap's height.</summary>
    private const float Strap = 0.055f;
    /// <summary>A band's height, at most.</summary>
    private const float Band = 0.075f;
    private const float Knuckle = 0.036f;
    private const float KnuckleLong = 0.14f;
    private const float Stud = 0.02f;
    private const float StudTop = 0.011f;
    private const float StudHigh = 0.009f;
    /// <summary>A stud's row spacing.</summary>
    private const float Spacing = 0.13f;
    private const float PullIn = 0.13f;
    private const float Plate = 0.055f;
    private const float PlateThick = 0.007f;
    private const float Ring = 0.06f;
    private const float Bar = 0.008f;
    /// <summary>How far the front pull sits below the back one.</summary>
    private const float PullDrop = 0.12f;
    private const float Short = 0.035f;
    private const int Sides = 8;
    private const int RingSides = 14;

    /// <summary>
    /// Heights gives three heights: hinges at the first and last, pulls at the middle.
    /// </summary>
    public static void Draw(MeshBuilder b, KwDoorSpace door, KwDoorStyle style)
    {
        float[] at = KwDoorMesh.Heights(door.High);
        Knuckles(b, door, at[0]);
        Knuckles(b, door, at[2]);
        // Plain and Strapped share Straps; only Strapped gets long, fully studded straps and a
        // middle one.
        if (style == KwDoorStyle.Banded) { Bands(b, door, at); } else { Straps(b, door, at, style == KwDoorStyle.Strapped); }
        Pulls(b, door, at[1]);
    }

    /// <summary>A knuckle around a hinge's pin.</summary>
    private static void Knuckles(MeshBuilder b, KwDoorSpace door, float h)
    {
        List<Vector3> barrel = new List<Vector3>();
        for (int i = 0; i < Sides; i++)
        {
            // The half step turns the octagon so a flat side faces the leaf rather than a corner.
            float a = (i + 0.5f) * 2.0f * Mathf.PI / Sides;
            barrel.Add(new Vector3(Mathf.Cos(a) * Knuckle, h - KnuckleLong / 2.0f, Mathf.Sin(a) * Knuckle));
        }
        door.Prism(b, barrel, new Vector3(0.0f, KnuckleLong, 0.0f), Vector3.up, Vector2.zero);
    }

    private static void Straps(MeshBuilder b, KwDoorSpace door, float[] at, bool strapped)
    {
        // Strapped straps run 86% of the width; plain ones stop under halfway.
        float reach = door.Wide * (strapped ? 0.86f : 0.45f);
        Hinge(b, door, at[0], reach, strapped);
        Hinge(b, door, at[2], reach, strapped);
        if (strapped) { Hinge(b, door, at[1], reach, true); }
    }

    /// <summary>One hinge strap out to <paramref name="reach"/> with a pointed end, studded
    /// along its run when <paramref name="nailed"/>, otherwise only near its barrel.</summary>
    private static void Hinge(MeshBuilder b, KwDoorSpace door, float h, float reach, bool nailed)
    {
        float d = door.Half;
        float thick = Strap / 2.0f;
        // The point is at most 0.066 long and 30% of the strap, so a short strap still keeps a
        // body.
        float taper = Mathf.Min(0.066f, reach * 0.3f);
        door.Box(b, new Vector3(0.0f, h - thick, d), new Vector3(reach - taper, h + thick, d + Iron), Vector3.right, Vector2.zero);
        List<Vector3> point = new List<Vector3>
        {
            new Vector3(reach - taper, h - thick * 1.5f, d), new Vector3(reach, h, d), new Vector3(reach - taper, h + thick * 1.5f, d)
        };
        door.Prism(b, point, new Vector3(0.0f, 0.0f, Iron), Vector3.right, Vector2.zero);
        // Plain hinges stud only the first 0.2 m near the barrel; a strap shorter than that stops
        // at its body.
        float far = nailed ? reach - taper : Mathf.Min(reach - taper, 0.20f);
        // The 1e-4 slack lets a stud that lands right on the end through despite float error.
        for (float a = 0.07f; a <= far + 1e-4f; a += 0.13f) { Studs(b, door, a, h, d + Iron); }
    }

    /// <summary>The banded style: a band across the door at each of
    /// <see cref="KwDoorMesh.Heights"/>, studded along, and studs down each board between.</summary>
    private static void Bands(MeshBuilder b, KwDoorSpace door, float[] at)
    {
        float d = door.Half;
        // Bands thin to a tenth of the door's height on short doors, capped at 0.075.
        float ring = Mathf.Min(Band, door.High / 10.0f) / 2.0f;
        foreach (float h in at)
        {
            door.Box(b, new Vector3(0.0f, h - ring, d), new Vector3(door.Wide - Short, h + ring, d + Iron), Vector3.right, Vector2.zero);
            // At least two studs so the Lerp below never divides by zero; e.g. 0.8 m wide gives
            // round(5) + 1 = 6.
            int rows = Mathf.Max(2, Mathf.RoundToInt((door.Wide - 0.15f) / Spacing) + 1);
            for (int i = 0; i < rows; i++) { Studs(b, door, Mathf.Lerp(Ring, door.Wide - Short - 0.04f, i / (rows - 1.0f)), h, d + Iron); }
        }
        foreach (float a in KwDoorMesh.Middles(door.Wide))
        {
            // Studs between bands sit on the leaf face itself, with no band under them.
            Studs(b, door, a, (at[0] + at[1]) / 2.0f, d);
            Studs(b, door, a, (at[1] + at[2]) / 2.0f, d);
        }
    }

    /// <summary>A raised stud: a square base narrowing to a smaller top, standing out
    /// <see cref="StudHigh"/> in the direction <paramref name="way"/>.</summary>
    private static void Studs(MeshBuilder b, KwDoorSpace door, float a, float h, float d, float way = 1.0f)
    {
        List<Vector3> under = Square(a, h, d, Stud / 2.0f);
        List<Vector3> look = Square(a, h, d + way * StudHigh, StudTop / 2.0f);
        door.Solid(b, under, look, Vector3.right, Vector2.zero);
    }

    private static List<Vector3> Square(float a, float h, float d, float r)
        => new List<Vector3>
        {
            new Vector3(a - r, h - r, d), new Vector3(a + r, h - r, d), new Vector3(a + r, h + r, d), new Vector3(a - r, h + r, d)
        };

    /// <summary>Two pulls, each a plate with a stud and a ring, laid on opposite faces,
    /// so the door works from either side.</summary>
    private static void Pulls(MeshBuilder b, KwDoorSpace door, float h)
    {
        // The pull sits 0.13 in from the far edge, but never past the middle on a narrow door.
        float along = Mathf.Max(door.Wide - PullIn, door.Wide / 2.0f);
        Pull(b, door, along, h - PullDrop, door.Half, 1.0f);
        // The back pull lies past the ledges' thickness so it stands on them rather than inside
        // them.
        Pull(b, door, along, h, -door.Half - KwDoorMesh.LedgeThick, -1.0f);
    }

    private static void Pull(MeshBuilder b, KwDoorSpace door, float a, float h, float d, float way)
    {
        door.Prism(b, KwDoorSpace.Circle(a, h, d, Plate, Sides), new Vector3(0.0f, 0.0f, way * PlateThick), Vector3.right, Vector2.zero);
        Studs(b, door, a, h, d + way * PlateThick, way);
        Loop(b, door, new Vector3(a, h - Ring, d + way * 0.015f));
    }

    /// <summary>The pull's ring, built as a square-section tube around <paramref name="centre"/>.</summary>
    private static void Loop(MeshBuilder b, KwDoorSpace door, Vector3 centre)
    {
        List<Vector3> back = null;
        // The loop runs to RingSides so the last section meets the first and closes the ring.
        for (int i = 0; i <= RingSides; i++)
        {
            float a = i * 2.0f * Mathf.PI / RingSides;
            Vector3 out1 = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0.0f);
            Vector3 edge = centre + out1 * Ring;
            Vector3 way = new Vector3(0.0f, 0.0f, Iron);
            List<Vector3> front = new List<Vector3>
            {
                edge - out1 * Iron - way, edge + out1 * Iron - way, edge + out1 * Iron + way, edge - out1 * Iron + way
            };
            // The first pass only sets up a section; each later one joins it to the one before.
            if (back != null)
            {
                for (int j = 0; j < 4; j++)
                {
                    door.Face(b, new List<Vector3> { back[j], back[(j + 1) % 4], front[(j + 1) % 4], front[j] }, Vector3.right, Vector2.zero);
                }
            }
            back = front;
        }
    }
}
