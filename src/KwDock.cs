using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside;

/* The dry dock's own pieces: the keel block and the guide it seats on. */
public static class KwDock
{
    /// <summary>
    /// A new array is made on each access. It reads the two fields at the end of the class, which
    /// are set by then.
    /// </summary>
    public static IEnumerable<KwDef> All => new[] { Guide, Cradle };

    /// <summary>
    /// The keel rest's height above the ground.
    /// </summary>
    public const float CradleTop = 0.9f;

    /// <summary>The guide's length.</summary>
    public const float GuideLength = 4f;

    /// <summary>The blocks' cap height.</summary>
    public const float CapHeight = 0.3f;

    /// <summary>The notch depth used by the crib.</summary>
    public const float NotchDepth = 0.1f;

    /// <summary>The cap's height above the cradle prefab's origin.</summary>
    public const float CapLift = 0.6999999f;

    /// <summary>Half the gap between the guide's rails.</summary>
    private const float RailIn = 0.78f;
    /// <summary>
    /// Also the half-depth of the cap prism and the height of each crib course.
    /// </summary>
    private const float RailWidth = 0.25f;
    private const float RailHeight = 0.3f;

    /// <summary>The keel block: a sill, with the cap as a part above it.</summary>
    private static KwDef LooseBlock()
    {
        string item = "KW_keelcradle";
        const string label = "Dry dock: keel block";
        System.Action<MeshBuilder> shape = SillShape;
        // The foot snaps at the origin and the keel rest 0.9 m up z (CradleTop).
        KwDef made = Def(item, label, shape, new List<(string, Vector3)>
        {
            ("Cradle foot", Vector3.zero),
            ("Keel rest", new Vector3(0, 0, CradleTop))
        });
        made.Parts.Add(("support", new Vector3(0f, 0f, CapLift), CapShape));
        return made;
    }

    /// <summary>The guide, with a snap at each end and a block seat every metre from half a metre in.</summary>
    private static KwDef GuideDef()
    {
        var snaps = new List<(string, Vector3)> { ("Guide end", Vector3.zero), ("Guide end", new Vector3(GuideLength, 0f, 0)) };
        // The seats fall at 0.5, 1.5, 2.5 and 3.5 m, four on a 4 m guide.
        for (float x = 0.5f; x < GuideLength; x++)
            snaps.Add(("Block seat", new Vector3(x, 0f, 0)));
        return Def("KW_dockguide", $"Dry dock: keel block guide ({GuideLength:0} m)", GuideShape, snaps);
    }

    /// <summary>The guide's own: a low bed, a rail either side and posts across at each end and between.</summary>
    private static void GuideShape(MeshBuilder b)
    {
        Solid.Box(b, new Vector3(0, -0.15f, 0), new Vector3(GuideLength, 0.15f, 0.08f));
        foreach (float side in new float[] { 1f, -1f })
            Solid.Box(b, new Vector3(0, side * RailIn, 0), new Vector3(GuideLength, side * 1.03f, RailHeight));
        // The posts are 0.12 m wide. The end posts at 0.06 and 3.94 sit flush with 0 and 4.
        foreach (float x in new float[] { 0.06f, 2, GuideLength - 0.06f })
            Solid.Box(b, new Vector3(x - 0.06f, -1.03f, 0), new Vector3(x + 0.06f, 1.03f, 0.12f));

        /* ... and a small step either side of the middle, near the far end. */
        foreach (float side in new float[] { 1f, -1f })
            Solid.Box(b, new Vector3(3.55f, side * 0.04f, 0.08f), new Vector3(3.88f, side * 0.04f + side * 0.11f, 0.11f));
    }

    private static KwDef Def(string name, string label, System.Action<MeshBuilder> shape, List<(string, Vector3)> snaps)
    {
        KwDef made = new KwDef(name, label, "dock") { Shape = shape, Wood = true };
        made.Snaps.AddRange(snaps);
        return made;
    }

    private static void CapShape(MeshBuilder b) => Solid.Prism(b, CapOutline, -RailWidth, RailWidth);

    private static void SillShape(MeshBuilder b) => Solid.Box(b, new Vector3(-0.35f, -0.7f, 0f), new Vector3(0.35f, 0.7f, 0.06f));

    /// <summary>A crib of four courses, each crossing the one below.</summary>
    public static void CribShape(MeshBuilder b)
    {
        // Four courses of 0.25 m, stacked from z -1 up to 0. Even courses are bars along x at y
        // ±0.42, 0.2 m wide (twice NotchDepth). Odd courses are bars along y at x ±0.15, 0.16 m
        // wide.
        for (int i = 0; i < 4; i++)
        {
            float lo = -1f + i * RailWidth, hi = lo + RailWidth;
            foreach (float outside in new[] { -1f, 1f })
                if (i % 2 == 0) Solid.Box(b, new Vector3(-RailWidth, outside * 0.42f - NotchDepth, lo), new Vector3(RailWidth, outside * 0.42f + NotchDepth, hi));
                else Solid.Box(b, new Vector3(outside * 0.15f - 0.08f, -0.3f - RailWidth, lo), new Vector3(outside * 0.15f + 0.08f, 0.3f + RailWidth, hi));
        }
    }

    /// <summary>
    /// 1.2 wide and 0.3 tall (CapHeight), with a 0.32-wide notch cut 0.1 deep (NotchDepth) into the
    /// middle of the top.
    /// </summary>
    private static readonly Vector2[] CapOutline =
    {
        new Vector2(-0.6f, 0f), new Vector2(0.6f, 0f), new Vector2(0.6f, 0.3f), new Vector2(0.16f, 0.3f),
        new Vector2(0.16f, 0.20000002f), new Vector2(-0.16f, 0.20000002f), new Vector2(-0.16f, 0.3f), new Vector2(-0.6f, 0.3f)
    };

    public static readonly KwDef Cradle = LooseBlock();
    public static readonly KwDef Guide = GuideDef();
}

/// <summary>
/// "kwship clear": removes every Broadside piece near the player.
/// </summary>
[HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
public static class KwDockCommand
{
    /// <summary>
    /// The command's help text says 40 m too; the two must change together.
    /// </summary>
    private const float Reach = 40f;
    private static bool registered;

    [HarmonyPostfix]
    private static void Postfix() => PatchGuard.Guard.Run("Broadside kwship command", Register);

    private static void Register()
    {
        // InitTerminal runs this postfix each time, but the command is registered only once.
        if (registered) return;
        registered = true;
        new Terminal.ConsoleCommand("kwship", "clear - Broadside: remove every Broadside piece within 40 m", Run, isCheat: true, optionsFetcher: () => new List<string> { "clear" });
    }

    private static void Run(Terminal.ConsoleEventArgs args)
    {
        PatchGuard.Guard.Run("kwship", Dispatch, args);
    }

    private static void Dispatch(Terminal.ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        // Lowered so "CLEAR" matches. With no argument, sub is empty and the usage line is
        // printed.
        string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";
        if (player == null || ZNetScene.instance == null) return;

        if (sub == "clear")
            args.Context?.AddString($"Removed {Clear(player.transform.position)} Broadside pieces.");
        else
            args.Context?.AddString("kwship clear");
    }

    /// <summary>
    /// Removes every Broadside piece within reach of a point, and says how many.
    /// </summary>
    private static int Clear(Vector3 centre)
    {
        List<Piece> nearby = new List<Piece>();
        Piece.GetAllPiecesInRadius(centre, Reach, nearby);
        int removed = 0;
        foreach (Piece piece in nearby)
        {
            ZNetView view = piece.GetComponent<ZNetView>();
            if (piece == null || view == null || !view.IsValid()) continue;
            // Only prefabs named with KW_ count as Broadside pieces.
            if (!Utils.GetPrefabName(piece.gameObject).StartsWith("KW_")) continue;

            view.ClaimOwnership();
            // A shield rack is emptied with DropAll before its piece is destroyed.
            piece.GetComponent<KwShieldRack>()?.DropAll();
            ZNetScene.instance.Destroy(piece.gameObject);
            removed++;
        }
        return removed;
    }
}
