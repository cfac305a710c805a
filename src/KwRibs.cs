using System;
using UnityEngine;

namespace Broadside;

/// A rib: a floor across the keel and a timber up each side along its family's section. Saved as
/// "family|frame".
public static class KwRibs
{
    /// In the order of the shape tool's choices.
    public static readonly string[] Families = { "viking", "round", "rounded", "galleon", "flat", "deep", "wineglass" };

    private const float Sided = 0.1f, Moulded = 0.12f, Over = 0.06f;

    public static string Save(string family, KwFrame frame) => family + "|" + frame;

    public static bool TryRead(string text, out string family, out KwFrame frame)
    {
        frame = default;
        string[] fields = (text ?? "").Split('|');
        family = fields[0];
        return fields.Length == 2 && Array.IndexOf(Families, family) >= 0 && KwFrame.TryParse(fields[1], out frame);
    }

    /// Whether the piece is a rib, and if so its family and frame.
    public static bool Of(Piece piece, out string family, out KwFrame frame)
    {
        ZDO zdo = piece != null ? piece.GetComponent<ZNetView>()?.GetZDO() : null;
        family = null;
        frame = default;
        return zdo != null && TryRead(zdo.GetString(KwGenerated.Key, ""), out family, out frame);
    }

    /// Stood on the keel where it has climbed, so the rib's sheer stays level with the others'.
    public static KwDef Custom(string family, KwFrame frame, float climb)
    {
        Vector2[] half = KwJoints.Shape(family, frame, 1f, 0f, Mathf.Max(frame.Height - climb, 0.1f));
        return new KwDef("KW_gen_rib", "Rib", "rib") { Wood = true, Shape = b => Shape(b, half) };
    }

    private static void Shape(MeshBuilder b, Vector2[] half)
    {
        float floor = half[0].x + Over;
        Solid.Hexa(b, new[]
        {
            new Vector3(-Sided / 2f, -floor, 0f), new Vector3(Sided / 2f, -floor, 0f), new Vector3(Sided / 2f, floor, 0f), new Vector3(-Sided / 2f, floor, 0f),
            new Vector3(-Sided / 2f, -floor, Moulded), new Vector3(Sided / 2f, -floor, Moulded), new Vector3(Sided / 2f, floor, Moulded), new Vector3(-Sided / 2f, floor, Moulded),
        }, KwKeelUv.Floor());
        // Each point is moved in square to the curve through its neighbours, so the timber keeps one depth.
        var inner = new Vector2[half.Length];
        var girth = new float[half.Length];
        for (int i = 0; i < half.Length; i++)
        {
            Vector2 way = (half[Mathf.Min(i + 1, half.Length - 1)] - half[Mathf.Max(i - 1, 0)]).normalized;
            inner[i] = half[i] + new Vector2(-way.y, way.x) * Moulded;
            girth[i] = i == 0 ? 0f : girth[i - 1] + (half[i] - half[i - 1]).magnitude;
        }
        foreach (float s in new[] { 1f, -1f })
            for (int i = 0; i + 1 < half.Length; i++)
            {
                Vector2[] ring = { half[i], half[i + 1], inner[i + 1], inner[i] };
                var corners = new Vector3[8];
                for (int k = 0; k < 8; k++)
                    corners[k] = new Vector3(k < 4 ? -Sided / 2f : Sided / 2f, s * ring[k % 4].x, ring[k % 4].y);
                Solid.Hexa(b, corners, KwKeelUv.Bar(girth[i], girth[i + 1]));
            }
    }
}
