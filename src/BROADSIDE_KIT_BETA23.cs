/*
 * Keeps the pieces that ride on ship cabins in step when a cabin is raised, moved or removed, and
 * adjusts how the build tools behave and what they show. KwStackPart reads each nearby ship piece
 * and parses its saved "kw_span" text into cabin, roof rail or ladder data. KwCabinAt places a
 * cabin spec in a KwStackFrame so that world points can be tested against its roof in kit axes: x
 * forward, y left, z up. KwStackRiders reads a KwCabinLift's cabins, which of them Gone reports
 * and where Now places the rest, and adds a KwStackMove for each rail, standing part or ladder
 * that must shift, be re-laid or be taken. Harmony patches take over centre-screen messages while
 * a tool is held, turn rotation wheel steps into notches for stepping tools, and give tool
 * descriptions a taller panel. KwSwitchRule and KwToolActs decide when a click should switch
 * tools.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>
/// A level frame at Origin. Kit x runs along Forward, kit y along Left (Forward turned a quarter in
/// the ground plane) and kit z straight up. ToKit and ToWorld undo each other when Forward is flat
/// and unit length, as KwStackPart makes it. Example: Forward (0,0,1) gives Left (-1,0,0), so world
/// Origin+(-2,1,3) is kit (3,2,1).
/// </summary>
public readonly struct KwStackFrame
{
    public KwStackFrame(Vector3 origin, Vector3 forward)
    {
        Origin = origin;
        Forward = forward;
    }

    public Vector3 Origin { get; }
    public Vector3 Forward { get; }
    public Vector3 Left => new(-Forward.z, 0f, Forward.x);

    public Vector3 ToKit(Vector3 world)
    {
        Vector3 local = world - Origin;
        return new Vector3(Vector3.Dot(local, Forward), Vector3.Dot(local, Left), local.y);
    }

    public Vector3 ToWorld(Vector3 kit)
    {
        return Origin + Forward * kit.x + Left * kit.y + Vector3.up * kit.z;
    }

    /// <summary>
    /// Projects the raw world position onto Forward, not its offset from Origin.
    /// </summary>
    public float Along(Vector3 world)
    {
        return Vector3.Dot(world, Forward);
    }
}

/// <summary>
/// A cabin spec placed at a frame. Floor and Top turn the spec's heights into world heights by
/// adding the origin's y.
/// </summary>
public readonly struct KwCabinAt
{
    public KwCabinAt(KwCabinSpec spec, KwStackFrame frame)
    {
        Spec = spec;
        Frame = frame;
    }

    public KwCabinSpec Spec { get; }
    public KwStackFrame Frame { get; }
    public float Floor => Frame.Origin.y + Spec.Floor;
    public float Top => Frame.Origin.y + Spec.Top;
    /// <summary>
    /// The origin's own position along Forward, on the same scale as Along for any other world
    /// point.
    /// </summary>
    public float Start => Frame.Along(Frame.Origin);

    public bool Same(KwCabinAt other)
    {
        // Two placements match when their spec texts are equal and their origins lie within 1 mm
        // (squared distance under 1e-6). Facing is not compared.
        return Spec.ToString() == other.Spec.ToString() && (Frame.Origin - other.Frame.Origin).sqrMagnitude < 1e-6f;
    }

    /// <summary>
    /// True when a world point sits on the built roof. It must be within height of the roof top and
    /// between X0 and X1 widened by margin. It must also lie between the right reach (negative kit
    /// y) and the left reach (positive kit y), both widened by margin. An unbuilt cabin has no roof
    /// and gives false.
    /// </summary>
    public bool OnRoof(Vector3 world, float margin, float height)
    {
        KwCabinSpec spec = Spec;
        Vector3 kit = Frame.ToKit(world);
        if (spec.Unbuilt != null || Mathf.Abs(kit.z - spec.Top) > height || kit.x < spec.X0 - margin || kit.x > spec.X1 + margin)
            return false;
        // Clamping makes a point in the margin past either end be judged against that end's width,
        // so Reach is never asked outside the roof.
        float x = Mathf.Clamp(kit.x, spec.X0, spec.X1);
        float left = KwCabinOutline.Reach(spec, spec.Left, x, spec.Top);
        float right = KwCabinOutline.Reach(spec, spec.Right, x, spec.Top);
        return kit.y < left + margin && kit.y > -right - margin;
    }

    /// <summary>
    /// Plan distance in kit x and y from the point to the nearest roof edge, ignoring height. An
    /// unbuilt cabin, or one with no edges, gives float.MaxValue.
    /// </summary>
    public float FromEdge(Vector3 world)
    {
        if (Spec.Unbuilt != null)
            return float.MaxValue;
        Vector3 kit = Frame.ToKit(world);
        Vector2 point = new(kit.x, kit.y);
        float best = float.MaxValue;
        foreach ((Vector3 from, Vector3 to, string _) in KwCabinRoofs.KitEdges(Spec))
            best = Mathf.Min(best, Gap(point, new Vector2(from.x, from.y), new Vector2(to.x, to.y)));
        return best;
    }

    /// Roof edges back in the cabin's own frame, each on the side it runs along.
    public List<KwRoofSegment> Edges()
    {
        // An unbuilt cabin yields an empty list, which Rail reads as no roof to carry the rail.
        List<KwRoofSegment> edges = [];
        if (Spec.Unbuilt != null)
            return edges;
        foreach ((Vector3 from, Vector3 to, string side) in KwCabinRoofs.KitEdges(Spec))
            edges.Add(new KwRoofSegment(KwRoofRail.Letter(side), new Vector2(from.x, from.y), new Vector2(to.x, to.y)));
        return edges;
    }

    /// <summary>
    /// Distance from p to the segment ab. t is the projection clamped to 0..1 so the nearest point
    /// stays on the segment, and a segment shorter than 1e-4 collapses to a. Example: p (1,1), a
    /// (0,0), b (2,0) gives t 0.5, point (1,0) and a gap of 1.
    /// </summary>
    private static float Gap(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float t = ab.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
        return (a + ab * t - p).magnitude;
    }
}

/// <summary>
/// One ship piece with its saved text parsed by prefab. Only house parts carry a Cabin, only the
/// rail prefab a RoofRail, and only the ladder prefab a positive Length; otherwise these stay null
/// or 0.
/// </summary>
public sealed class KwStackPart
{
    private static readonly string Rail = "KW_gen_rail";
    private static readonly string Ladder = "KW_gen_ladder";

    public KwStackPart(Piece piece, string prefab, Vector3 position, Vector3 forward, string text)
    {
        Piece = piece;
        Prefab = prefab;
        Position = position;
        Text = text;
        // Forward is flattened and normalised so frames built from it stay level. A piece facing
        // straight up or down falls back to world forward.
        Vector3 flat = new(forward.x, 0f, forward.z);
        Forward = flat.sqrMagnitude > 1e-8f ? flat.normalized : Vector3.forward;
        Cabin = KwHouses.IsPart(prefab) && KwCabinSpec.TryParse(text, out KwCabinSpec spec) ? spec : null;
        RoofRail = prefab == Rail && KwRoofRail.TryParse(text, out KwRoofRail rail) ? rail : null;
        Length = prefab == Ladder && KwLadder.TryLength(text, out float length) ? length : 0f;
    }

    public Piece Piece { get; }
    public string Prefab { get; }
    public Vector3 Position { get; }
    public Vector3 Forward { get; }
    public string Text { get; }
    public KwCabinSpec Cabin { get; }
    public KwRoofRail RoofRail { get; }
    public float Length { get; }
    public bool IsLadder => Length > 0f;
    /// <summary>
    /// Built afresh on each read from the stored position; meaningful only when Cabin is set.
    /// </summary>
    public KwCabinAt At => new(Cabin, new KwStackFrame(Position, Forward));

    /// <summary>
    /// Gathers every piece within 60 m of the point that Of accepts, in the order
    /// GetAllPiecesInRadius returns them.
    /// </summary>
    public static List<KwStackPart> Near(Vector3 point)
    {
        List<Piece> pieces = [];
        global::Piece.GetAllPiecesInRadius(point, 60f, pieces);
        List<KwStackPart> found = [];
        foreach (Piece piece in pieces)
        {
            KwStackPart part = Of(piece);
            if (part != null)
                found.Add(part);
        }
        return found;
    }

    private static KwStackPart Of(Piece piece)
    {
        // Gives null for a destroyed piece, one without a valid network object, or a prefab that
        // is not a ship piece. The text is empty when "kw_span" is unset.
        ZNetView view = piece != null ? piece.m_nview : null;
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        string name = zdo != null ? Utils.GetPrefabName(piece.gameObject) : "";
        if (zdo == null || !KwBlueprintStation.IsShipPiece(name))
            return null;
        Transform transform = piece.transform;
        return new KwStackPart(piece, name, transform.position, transform.forward, zdo.GetString("kw_span", ""));
    }
}

public static class KwStackRiders
{
    /// <summary>
    /// Each cabin Gone reports takes its railing and standing parts with it. A cabin with a new
    /// placement in Now moves them, and a cabin in neither state is left alone. After that, every
    /// ladder in Parts is passed through Ladder.
    /// </summary>
    public static void Follow(KwCabinLift lift)
    {
        foreach (KwStackPart part in lift.Cabins)
        {
            if (lift.Gone(part))
                TakeOn(lift, part);
            else if (lift.Now.TryGetValue(part, out KwCabinAt up))
                MoveOn(lift, part, up);
        }

        foreach (KwStackPart ladder in lift.Parts.FindAll(part => part.IsLadder))
            lift.Add(Ladder(lift, ladder));
    }

    /// <summary>
    /// Handles removal only. Gone cabins take their railing and standing parts, and a ladder is
    /// taken when the cabin at its foot is gone. The cabin at a ladder's top is not checked here.
    /// </summary>
    public static void Remove(KwCabinLift lift)
    {
        foreach (KwStackPart part in lift.Cabins.FindAll(lift.Gone))
            TakeOn(lift, part);
        foreach (KwStackPart ladder in lift.Parts.FindAll(part => part.IsLadder))
        {
            KwStackPart foot = KwCabinStack.FootOn(ladder, lift.Cabins);
            if (foot != null && lift.Gone(foot))
                lift.Add(KwStackMove.Taking(ladder));
        }
    }

    private static void TakeOn(KwCabinLift lift, KwStackPart cabin)
    {
        KwStackPart rail = KwCabinStack.Railing(cabin, lift.Parts);
        if (rail != null)
            lift.Add(KwStackMove.Taking(rail));
        foreach (KwStackPart part in KwCabinStack.Standing(cabin, lift.Parts))
            lift.Add(KwStackMove.Taking(part));
    }

    /// <summary>
    /// Standing parts are only raised or lowered by the change in roof top and keep their plan
    /// position. A part no longer on the new roof (5 cm margin, 12 cm height) is taken, and a rise
    /// under 0.5 mm adds no move. Example: Top going from 2.4 to 3.0 lifts a part at y 2.4 to 3.0,
    /// and it is kept if it still lies over the roof.
    /// </summary>
    private static void MoveOn(KwCabinLift lift, KwStackPart cabin, KwCabinAt set)
    {
        KwCabinAt was = cabin.At;
        KwStackPart rail = KwCabinStack.Railing(cabin, lift.Parts);
        if (rail != null)
            lift.Add(Rail(rail, was, set));

        float rise = set.Top - was.Top;
        foreach (KwStackPart part in KwCabinStack.Standing(cabin, lift.Parts))
        {
            Vector3 lifted = part.Position + Vector3.up * rise;
            if (!set.OnRoof(lifted, 0.05f, 0.12f))
                lift.Add(KwStackMove.Taking(part));
            else if (Mathf.Abs(rise) > 0.0005f)
                lift.Add(new KwStackMove(part, lifted, part.Text));
        }
    }

    /// Where a rail lands once its cabin is set down somewhere else or on another cabin.
    public static KwStackMove Rail(KwStackPart rail, KwCabinAt was, KwCabinAt set)
    {
        // The rail always lands at the new frame origin raised to the roof top. Its text is kept
        // only when the edges match its own and it already sits there in plan; otherwise it is
        // re-laid.
        List<KwRoofSegment> edges = set.Edges();
        if (edges.Count == 0)
            return KwStackMove.Taking(rail);

        Vector3 origin = new(set.Frame.Origin.x, set.Top, set.Frame.Origin.z);
        // The same cabin back in the same place: the rail is as it was.
        bool unmoved = Same(edges, rail.RoofRail.Edges) && Flat(origin - rail.Position).sqrMagnitude < 1e-6f;
        string text = unmoved ? rail.Text : Laid(rail, was, set, edges, origin).ToString();
        // No move when both text and position match within 1 mm. This check includes height, while
        // unmoved only looks at the plan offset.
        if (text == rail.Text && (origin - rail.Position).sqrMagnitude < 1e-6f)
            return null;
        return new KwStackMove(rail, origin, text);
    }

    /// The rail over the cabin as it is now, its span walked onto the new roof.
    private static KwRoofRail Laid(KwStackPart rail, KwCabinAt was, KwCabinAt set, List<KwRoofSegment> edges, Vector3 origin)
    {
        // Starts a rail with the old Spacing and On over the new edges and no gaps, then carries
        // each old gap across. Each gap is read in a frame at the rail's old position with the old
        // cabin's facing, taken to world, then read in the new frame. Gaps keep their place on the
        // ground, not on the cabin, and survive only where the new rail passes within 0.25 m,
        // snapping to that point. Example: same facing with the origin 2 m further forward turns a
        // gap at (1, 0.5) into (-1, 0.5).
        KwRoofRail kept = rail.RoofRail;
        KwRoofRail rebuilt = new(kept.Spacing, kept.On, edges, []);
        KwStackFrame from = new(rail.Position, was.Frame.Forward);
        KwStackFrame to = new(origin, set.Frame.Forward);
        foreach (Vector2 gap in kept.Gaps)
        {
            Vector3 kit = to.ToKit(from.ToWorld(new Vector3(gap.x, gap.y, 0f)));
            Vector2? near = rebuilt.Near(new Vector2(kit.x, kit.y), 0.25f);
            if (near.HasValue)
                rebuilt = rebuilt.WithGap(near.Value);
        }
        return rebuilt;
    }

    private static Vector3 Flat(Vector3 v)
    {
        return new Vector3(v.x, 0f, v.z);
    }

    /// The same walls from the same side: whether the rail is the one already there.
    private static bool Same(List<KwRoofSegment> a, List<KwRoofSegment> b)
    {
        // Compares edge lists pair by pair in order: same count, same side letter, and both
        // endpoints within 1 cm.
        if (a.Count != b.Count)
            return false;
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i].Side != b[i].Side || (a[i].A - b[i].A).magnitude > 0.01f || (a[i].B - b[i].B).magnitude > 0.01f)
                return false;
        }
        return true;
    }

    private static KwStackMove Ladder(KwCabinLift lift, KwStackPart ladder)
    {
        // A ladder whose top or foot cabin is gone is taken. Otherwise its top follows the top
        // cabin's rise, and its length grows by the top rise minus the foot rise. It is taken if
        // either end no longer stands or the length leaves 0.6 to 6 m (1 mm slack). Example: a 3 m
        // ladder whose top cabin rises 0.5 m becomes 3.5 m and moves up 0.5 m. If only the foot
        // cabin rises 0.5 m, it becomes 2.5 m and stays put.
        KwStackPart top = KwCabinStack.TopOn(ladder, lift.Cabins);
        KwStackPart foot = KwCabinStack.FootOn(ladder, lift.Cabins);
        if ((top != null && lift.Gone(top)) || (foot != null && lift.Gone(foot)))
            return KwStackMove.Taking(ladder);

        (float topLift, bool topIs) = End(lift, top, ladder.Position, true);
        (float footLift, bool footIs) = End(lift, foot, KwCabinStack.Ends(ladder).Item2, false);
        float length = ladder.Length + topLift - footLift;
        if (!topIs || !footIs || length < 0.6f - 0.001f || length > 6f + 0.001f)
            return KwStackMove.Taking(ladder);
        // Both ends moved less than 0.5 mm, so no move is added.
        if (Mathf.Abs(topLift) < 0.0005f && Mathf.Abs(footLift) < 0.0005f)
            return null;
        return new KwStackMove(ladder, ladder.Position + Vector3.up * topLift, KwLadder.Save(length));
    }

    /// Which way a cabin moved, as a cabin the ladder stands on or stops against.
    /// An end nothing has moved under is already where it belongs.
    private static (float, bool) End(KwCabinLift lift, KwStackPart part, Vector3 point, bool top)
    {
        // A moved cabin lifts the end point by the rise in its roof top. The top end must land on
        // the new roof within a 35 cm margin and be no farther from a roof edge than before plus 5
        // cm. The foot only has to be on the roof within 15 cm.
        if (part == null || !lift.Now.TryGetValue(part, out KwCabinAt now))
            return (0f, true);
        KwCabinAt was = part.At;
        float rise = now.Top - was.Top;
        Vector3 lifted = point + Vector3.up * rise;
        bool standing = top
            ? now.OnRoof(lifted, 0.35f, 0.15f) && now.FromEdge(lifted) <= was.FromEdge(point) + 0.05f
            : now.OnRoof(lifted, 0.15f, 0.15f);
        return (rise, standing);
    }
}

public readonly struct KwStemEnd
{
    public KwStemEnd(float rise, float postTop, float postDepth, float from = 0f, float low = 0f)
    {
        Rise = rise;
        PostTop = postTop;
        PostDepth = postDepth;
        From = from;
        Low = low;
    }

    public float Rise { get; }
    public float PostTop { get; }
    public float PostDepth { get; }
    public float From { get; }
    public float Low { get; }
    /// <summary>
    /// Scales a length up as if it covered only the part past From: length 3 with From 0.25 gives
    /// 4. The divisor never drops below 0.05, so From at or above 0.95 gives twenty times the
    /// length.
    /// </summary>
    public float Whole(float length) { return length / Mathf.Max(1f - From, 0.05f); }
}

public static class KwSwitchRule
{
    public static KwEditKind KindOf(string prefab)
    {
        // The first kind in KwEditKinds.All that edits the prefab wins; null when none does.
        foreach (KwEditKind kind in KwEditKinds.All)
        {
            if (kind.Edits(prefab))
                return kind;
        }
        return null;
    }

    public static bool Opens(string tool)
    {
        return tool == "doorway" || tool == "window";
    }

    public static string OpeningTool(bool doorway)
    {
        return doorway ? "doorway" : "window";
    }

    /// What following a click on a picked thing comes to: the opening's own tool
    /// before anything else, then the thing's own tool unless the held one acts
    /// on it. Null is no switch.
    public static string Choose(string held, bool waits, string opening, string own, Func<bool> acts)
    {
        // Example: holding "deck" with opening "window" gives "window". With no opening, own
        // "keel" and a deck that does not act, it gives "keel". acts runs only when own is set and
        // differs from held.
        if (waits)
            return null;
        if (opening != null)
            return opening == held ? null : opening;
        return own != null && own != held && !acts() ? own : null;
    }

    public static string Hint(string one, string tool)
    {
        return "Click: change this " + one + " (switches to the " + KwToolWords.Name(tool) + ")";
    }
}

public static class KwToolActs
{
    /// <summary>
    /// An edit kind for the tool claims the aim first, then tool-specific checks decide. Any tool
    /// not named here falls through to Fitting, where an unknown tool counts as acting everywhere.
    /// </summary>
    public static bool Acts(Player player, string tool, KwClick aim)
    {
        if (Edits(tool, aim))
            return true;
        if (tool == "planking" || tool == "deck")
            return KwTools.Resolve(aim, tool).HasValue;
        if (tool == "rail")
            return KwTools.Resolve(aim, tool).HasValue || KwRoofSite.Of(aim.Piece) != null;
        if (tool == "keel")
            return KwKeel.IsKeel(aim.Piece) || KwShapeSites.Keel(aim) != null;
        if (tool == "rib")
            return KwShapeSites.Rib(aim) != null;
        return Fitting(player, tool, aim);
    }

    public static bool Waits(string tool)
    {
        // && binds before ||: any tool with a pending step waits, and the cabin tool also waits
        // while a cabin is pending.
        return KwTools.Pending(tool).HasValue || tool == "cabin" && KwCabinTool.Pending.HasValue;
    }

    private static bool Edits(string tool, KwClick aim)
    {
        KwEditKind kind = KwEditKinds.For(tool);
        // The tool's edit kind acts when it edits the aimed prefab or finds something under the
        // aim through Over.
        return kind != null && (kind.Edits(Utils.GetPrefabName(aim.Piece.gameObject)) || kind.Over(aim) != null);
    }

    private static bool Fitting(Player player, string tool, KwClick aim)
    {
        return tool switch
        {
            "sail" => KwShapeSites.Mast(aim) != null,
            "bowsprit" => KwBowspritTool.Site(aim) != null,
            "cap" => KwCapTool.Hover(player) != null,
            "ladder" => Ladder(player),
            "cabin" => KwCabinPick.Section(player).HasValue,
            "doorway" or "window" => KwOpeningHull.ToolOf(aim.Piece) != null || KwOpeningAimed.Of(player).Site != null,
            _ => true,
        };
    }

    private static bool Ladder(Player player)
    {
        KwLadderAim aim = KwLadderAim.Of(player);
        // && binds first: a hatch alone is enough; otherwise a piece must have a ladder edge found
        // at the aim point.
        return aim.Hatch != null || aim.Piece != null && KwLadderEdges.Find(aim.Piece, aim.Point, out _) != null;
    }
}

/// <summary>
/// Takes centre messages while a KW_tool_ piece is held or KwForm is open, and shows them on its
/// own smaller label near the top of the screen. Since records when the last one appeared, for
/// KwToolHintFade.
/// </summary>
[HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
public static class KwToolHint
{
    internal static float Since { get; private set; }
    private const float Size = 0.55f;
    private const float Below = 64f;
    private const float Width = 1400f;
    private static TMPro.TextMeshProUGUI label;

    [HarmonyPrefix]
    private static bool Prefix(MessageHud.MessageType type, string text)
    {
        try
        {
            // Returning false skips the game's own message. That happens only when the message is
            // taken and the label showed it, so a missing HUD or any exception falls back to the
            // normal centre text.
            return !Takes(Player.m_localPlayer, type) || !Show(text);
        }
        catch (Exception e)
        {
            Log.Warn("Broadside tool hint: " + e.Message);
            return true;
        }
    }

    private static bool Takes(Player player, MessageHud.MessageType type)
    {
        // Only centre messages are taken, and only with a local player present.
        if (player == null || type != MessageHud.MessageType.Center)
            return false;
        Piece held = player.InPlaceMode() ? player.GetSelectedPiece() : null;
        return KwForm.IsOpen || (held != null && held.name.StartsWith("KW_tool_", StringComparison.Ordinal));
    }

    private static bool Show(string msg)
    {
        TMPro.TextMeshProUGUI line = Line();
        if (line == null)
            return false;
        // Text is localised like the game's own when Localization exists. Each message resets
        // alpha and Since, which restarts the fade.
        line.text = Localization.instance != null ? Localization.instance.Localize(msg) : msg;
        line.alpha = 1f;
        Since = Time.time;
        return true;
    }

    /// One message at a time and nothing else speaking in the middle of the screen.
    private static TMPro.TextMeshProUGUI Line()
    {
        TMPro.TMP_Text vanilla = MessageHud.instance != null ? MessageHud.instance.m_messageCenterText : null;
        // The label is built once and reused. Unity's null check on a destroyed object lets it be
        // rebuilt once the HUD exists again.
        if (label != null || vanilla == null || vanilla.canvas == null)
            return label;
        // Copies the game text's font, material and colour at 0.55 of its size. The label is
        // pinned by its top centre 64 px below the top of the root canvas in a 1400 by 120 box and
        // ignores raycasts, so it never blocks clicks.
        GameObject host = new("KwToolHint", typeof(RectTransform));
        host.transform.SetParent(vanilla.canvas.rootCanvas.transform, false);
        label = host.AddComponent<TMPro.TextMeshProUGUI>();
        label.font = vanilla.font;
        label.fontSharedMaterial = vanilla.fontSharedMaterial;
        label.color = vanilla.color;
        label.fontSize = vanilla.fontSize * Size;
        label.alignment = TMPro.TextAlignmentOptions.Top;
        label.raycastTarget = false;
        label.textWrappingMode = TMPro.TextWrappingModes.Normal;
        RectTransform r = label.rectTransform;
        Vector2 pivot = new(0.5f, 1f);
        r.pivot = pivot;
        r.anchorMax = r.anchorMin = pivot;
        r.anchoredPosition = new Vector2(0f, -Below);
        r.sizeDelta = new Vector2(Width, 120f);
        host.AddComponent<KwToolHintFade>();
        return label;
    }
}

public sealed class KwToolHintFade : MonoBehaviour
{
    private const float Shown = 3.5f;
    private const float Fade = 0.75f;
    private TMPro.TextMeshProUGUI text;

    private void Awake()
    {
        text = GetComponent<TMPro.TextMeshProUGUI>();
    }

    private void Update()
    {
        if (text == null || text.text.Length == 0)
            return;
        // age is the time left: the text is fully shown for 3.5 s after Since, then alpha falls
        // linearly over 0.75 s. Example: 3.9 s after a message, age is 0.35 and alpha about 0.47.
        // Past 4.25 s the text is cleared, and Update stops at the empty check until the next
        // message.
        float age = Shown + Fade - (Time.time - KwToolHint.Since);
        text.alpha = Mathf.Clamp01(age / Fade);
        if (age <= 0f)
            text.text = "";
    }
}

/// <summary>
/// Runs before the game updates the placement ghost, turning rotation wheel steps into notches
/// while a stepping tool is held.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
public static class KwToolNotches
{
    public static readonly HashSet<string> Steppers = ["cap", "doorway", "window"];
    private static string held = "";
    private static int rest;
    private static int notches;

    [HarmonyPrefix]
    private static void Prefix(Player __instance)
    {
        PatchGuard.Guard.Run("Broadside tool wheel", Count, __instance);
    }

    private static void Count(Player player)
    {
        // Switching to another tool, or to none (the empty string), records the current
        // m_placeRotation as rest and clears notches. While the same stepper stays held, any
        // change the game made to m_placeRotation is added to notches and undone, so the ghost
        // never turns. Example: rest 4 and the wheel moves it to 6, so notches gains 2 and the
        // rotation returns to 4.
        if (player != Player.m_localPlayer)
            return;
        string stepping = Stepper(player);
        if (stepping != held)
        {
            held = stepping;
            rest = player.m_placeRotation;
            notches = 0;
        }
        else if (stepping.Length > 0)
        {
            notches += player.m_placeRotation - rest;
            player.m_placeRotation = rest;
        }
    }

    public static int Take(string tool)
    {
        // Hands out and clears the notches gathered so far, but only to the stepper currently
        // held. Any other name, or the empty one, gets 0 and leaves them in place.
        if (tool != held || tool.Length == 0)
            return 0;
        int step = notches;
        notches = 0;
        return step;
    }

    private static string Stepper(Player player)
    {
        Piece hold = player.InPlaceMode() ? player.GetSelectedPiece() : null;
        string name = hold != null ? hold.name : "";
        if (!name.StartsWith("KW_tool_", StringComparison.Ordinal))
            return "";
        // The tool name is what follows the "KW_tool_" prefix, and it is kept only when it is in
        // Steppers.
        string tool = name.Substring("KW_tool_".Length);
        return Steppers.Contains(tool) ? tool : "";
    }
}

/// Tool text only: every other name and description fits the one line it always had,
/// so the panel does not move for them.
[HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
public static class KwToolPanel
{
    private const float Height = 132f;
    private const float FontMin = 11f;
    private const float FontMax = 15f;
    /// <summary>
    /// The description's pivot, anchored position, size and font size bounds as first seen. They
    /// are captured on the first call of any kind and restored for every piece that is not a tool.
    /// </summary>
    private static (Vector2, Vector2, Vector2, float, float)? kept;

    [HarmonyPostfix]
    private static void Postfix(Hud __instance, Piece piece)
    {
        PatchGuard.Guard.Run("Broadside tool panel", () => Fit(__instance.m_pieceDescription, IsTool(piece)));
    }

    private static bool IsTool(Piece piece)
    {
        return piece != null && piece.name.StartsWith("KW_tool_", StringComparison.Ordinal);
    }

    private static void Fit(TMPro.TMP_Text text, bool tool)
    {
        RectTransform r = text.rectTransform;
        (Vector2, Vector2, Vector2, float, float) set = kept ??= (r.pivot, r.anchoredPosition, r.sizeDelta, text.fontSizeMin, text.fontSizeMax);
        if (!tool)
        {
            (r.pivot, r.anchoredPosition, r.sizeDelta) = (set.Item1, set.Item2, set.Item3);
            (text.fontSizeMin, text.fontSizeMax) = (set.Item4, set.Item5);
            return;
        }
        // The top edge sits at anchored y plus the height times (1 - pivot y). With pivot y set to
        // 1, the box keeps that top and its 132 px height grows downward. Example: pivot y 0.5,
        // anchored y 10 and height 40 give a top of 30, so the new box runs from 30 down to -102.
        float topMoves = set.Item2.y + set.Item3.y * (1f - set.Item1.y);
        r.pivot = new Vector2(set.Item1.x, 1f);
        r.anchoredPosition = new Vector2(set.Item2.x, topMoves);
        r.sizeDelta = new Vector2(set.Item3.x, Height);
        (text.fontSizeMin, text.fontSizeMax) = (FontMin, FontMax);
    }
}
