using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>The two things that build a dry dock: the keel block and the guide.</summary>
public static class KwDock
{
    /// <summary>Top of the keel cradle above its near end's foot.</summary>
    public const float CradleTop = 0.9f;

    /// <summary>How long a guide piece is.</summary>
    public const float GuideLength = 4f;

    public const float CapHeight = 0.3f;
    public const float NotchDepth = 0.1f;
    /// <summary>
    /// The cap sits 0.6 m up, so its 0.3 m top meets the cradle top at 0.9 m.
    /// </summary>
    public const float CapLift = CradleTop - CapHeight;

    public static IEnumerable<KwDef> All { get { return new[] { Guide, Cradle }; } }

    // The keel block: a sill with a notched cap on top.
    private static KwDef LooseBlock()
    {
        var def = Def("KW_keelcradle", "Keel block", SillShape, new List<(string, Vector3)> {
            ("Cradle foot", Vector3.zero),
            ("Keel rest", new Vector3(0f, 0f, CradleTop)),
        });
        // The cap's outline is extruded between minus and plus the rail width, 0.5 m thick.
        def.Parts.Add(("support", new Vector3(0f, 0f, CapLift), CapShape));
        return def;
    }

    private static KwDef GuideDef()
    {
        // The two ends, and a block seat in the middle of every metre between them.
        var snaps = new List<(string, Vector3)> { ("Guide end", Vector3.zero), ("Guide end", new Vector3(GuideLength, 0f, 0f)) };
        // With a 4 m guide this places seats at 0.5, 1.5, 2.5 and 3.5 m.
        for (float metres = 0.5f; metres < GuideLength; metres += 1f)
            snaps.Add(("Block seat", new Vector3(metres, 0f, 0f)));

        return Def("KW_dockguide", string.Format("Keel block guide ({0:0} m)", GuideLength), GuideShape, snaps);
    }

    private static void GuideShape(MeshBuilder b)
    {
        // The floor, and a rail rising on each side of it.
        Solid.Box(b, new Vector3(0f, -0.15f, 0f), new Vector3(GuideLength, 0.15f, 0.08f));
        foreach (float side in new[] { 1f, -1f })
            Solid.Box(b, new Vector3(0f, side * RailIn, 0f), new Vector3(GuideLength, side * 1.03f, RailHeight));

        // Cross pieces at both ends and in the middle.
        foreach (float x in new[] { 0.06f, GuideLength / 2f, GuideLength - 0.06f })
            Solid.Box(b, new Vector3(x - 0.06f, -1.03f, 0f), new Vector3(x + 0.06f, 1.03f, 0.12f));

        // Two small stops near the far end.
        foreach (float side in new[] { 1f, -1f })
            Solid.Box(b, new Vector3(GuideLength - 0.45f, side * 0.04f, 0.08f),
                         new Vector3(GuideLength - 0.12f, side * 0.04f + side * 0.11f, 0.11f));
    }

    private static KwDef Def(string name, string label, Action<MeshBuilder> shape, List<(string, Vector3)> snaps)
    {
        var def = new KwDef(name, label, "dock") { Shape = shape, Wood = true };
        def.Snaps.AddRange(snaps);
        return def;
    }

    private const float RailIn = 0.78f;
    private const float RailWidth = 0.25f;
    private const float RailHeight = 0.3f;

    /// <summary>The outline of the notched cap on the block's top.</summary>
    private static readonly Vector2[] CapOutline =
    {
        new Vector2(-0.6f, 0), new Vector2(0.6f, 0), new Vector2(0.6f, CapHeight),
        new Vector2(0.16f, CapHeight), new Vector2(0.16f, CapHeight - NotchDepth),
        new Vector2(-0.16f, CapHeight - NotchDepth), new Vector2(-0.16f, CapHeight),
        new Vector2(-0.6f, CapHeight),
    };

    /// <summary>
    /// The initialisers run in text order, so the constants and outline above must be set before
    /// these calls.
    /// </summary>
    public static readonly KwDef Cradle = LooseBlock();
    public static readonly KwDef Guide = GuideDef();

    private static void CapShape(MeshBuilder b)
    {
        Solid.Prism(b, CapOutline, -RailWidth, RailWidth);
    }

    /// <summary>The keel block's sill.</summary>
    private static void SillShape(MeshBuilder b)
    {
        Solid.Box(b, new Vector3(-0.35f, -0.7f, 0f), new Vector3(0.35f, 0.7f, 0.06f));
    }

    /// <summary>A crib of logs four courses high, each course laid across the one
    /// below it.</summary>
    public static void CribShape(MeshBuilder b)
    {
        const int courses = 4;
        for (int i = 0; i < courses; i++) {
            // Each course spans one rail width in height, so four courses stack from -1 to 0.
            float a = -1f + i * RailWidth;
            float c = a + RailWidth;
            foreach (float side in new[] { -1f, 1f }) {
                // Even courses run one way and odd courses the other, so each crosses the one
                // beneath.
                if (i % 2 == 0)
                    Solid.Box(b, new Vector3(-RailWidth, side * 0.42f - NotchDepth, a), new Vector3(RailWidth, side * 0.42f + NotchDepth, c));
                else
                    Solid.Box(b, new Vector3(side * 0.15f - 0.08f, -0.55f, a), new Vector3(side * 0.15f + 0.08f, 0.55f, c));
            }
        }
    }
}
