using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>The hull sections of each family and the frame of each size preset.</summary>
public static class KwJoints
{
    public const float Bulwark = .9f;   // the main deck stands this far below the sheer
    public const float OvalRise = .8f;

    // the frame of each size preset
    private static readonly Dictionary<int, Vector3> Sizes = new()
    {
        [1] = new(2f, 0f, 1.2f), [2] = new(3f, 0f, 1.35f), [3] = new(4f, 0f, 1.6f), [4] = new(5f, 0f, 1.9f),
        [5] = new(6f, 0f, 2.2f), [6] = new(7f, 0f, 2.5f), [7] = new(8f, 0f, 2.8f),
    };

    /// <summary>Each family's half-section from keel to sheer, as pairs of out and up: out as a
    /// share of the reach beyond the keel, up as a share of the height.</summary>
    private static readonly Dictionary<string, float[]> Families = new()
    {
        ["viking"] = new float[] { 0f, 0f, .16f, .1f, .4f, .28f, .64f, .5f, .84f, .72f, .95f, .88f, 1f, 1f },
        ["round"] = new float[] { 0f, 0f, .34f, .03f, .64f, .12f, .86f, .3f, .96f, .55f, 1f, .8f, 1f, 1f },
        ["galleon"] = new float[] { 0f, 0f, .34f, .03f, .68f, .12f, .9f, .3f, 1f, .52f, .98f, .76f, .9f, 1f },
        ["rounded"] = new float[] { 0f, 0f, .05f, .1f, .28f, .25f, .55f, .36f, .74f, .48f, .87f, .6f, .95f, .72f, .99f, .86f, 1f, 1f },
        ["flat"] = new float[] { 0f, 0f, .45f, .01f, .82f, .03f, .95f, .08f, .98f, .3f, .99f, .6f, 1f, 1f },
        ["deep"] = new float[] { 0f, 0f, .18f, .15f, .36f, .3f, .55f, .46f, .72f, .62f, .86f, .78f, .95f, .9f, 1f, 1f },
        ["wineglass"] = new float[] { 0f, 0f, .06f, .14f, .2f, .24f, .45f, .31f, .7f, .42f, .88f, .58f, .97f, .78f, 1f, 1f },
    };

    // how far each family's stem rises
    private static readonly Dictionary<string, float> StemRises = new()
    {
        ["viking"] = 1.4f, ["round"] = .9f, ["galleon"] = .6f, ["rounded"] = 1f,
        ["flat"] = .5f, ["deep"] = 1.2f, ["wineglass"] = .8f,
    };

    /// <summary>The frame a size preset builds at.</summary>
    public static KwFrame Preset(int size) => new(Sizes[size].x, Sizes[size].z, size, .15f);

    /// <summary>How far the stem of a family rises.</summary>
    public static float StemRise(string family) => StemRises[family];

    /// <summary>The main deck's height, a bulwark below the sheer.</summary>
    public static float MainDeckZ(KwFrame frame) => frame.Height - Bulwark;

    /// <summary>A family's section across the whole frame, from the keel to the frame's height.</summary>
    public static UnityEngine.Vector2[] Section(string family, KwFrame frame) => Shape(family, frame, 1f, 0f, frame.Height);

    /// <summary>A family's half-section, its reach scaled by width, running from keel to sheer.</summary>
    public static UnityEngine.Vector2[] Shape(string family, KwFrame frame, float width, float keel, float sheer)
    {
        var points = Families[family];
        var half = new Vector2[points.Length / 2];
        // A beam under twice the keel half still gives a reach of .1, so the section never folds
        // in on the keel.
        var reach = Mathf.Max(frame.Beam / 2 - frame.KeelHalf, .1f);
        for (var i = 0; i < half.Length; i++)
            half[i] = new Vector2(frame.KeelHalf + points[2 * i] * reach * width, keel + points[2 * i + 1] * (sheer - keel));
        return half;
    }

    /// <summary>
    /// a and b must be the same length, as sections of one family are; w is not clamped.
    /// </summary>
    public static Vector2[] Blend(Vector2[] a, Vector2[] b, float w)
    {
        var half = new Vector2[a.Length];
        for (var i = 0; i < a.Length; i++) half[i] = Vector2.Lerp(a[i], b[i], w);
        return half;
    }

    /// <summary>
    /// Only meant for t between 0 and 1: 0 gives 0, .5 gives .5, 1 gives 1.
    /// </summary>
    public static float Smoothstep(float t) => t * t * (3 - 2 * t);
}
