/*
 * Holds a hammock's two end mounts and its bar length, writes them as a pipe-separated text and
 * reads that text back. It also drives the two-click placement that produces them. A Harmony
 * prefix takes over the game's piece placement for the hammock piece. The first valid click waits
 * in a static field until a second click becomes a plan, which either places the piece and
 * attaches the spec or shows why it can't. The preview reuses one object and rebuilds its mesh
 * only when a key string describing what is drawn changes, and all player-facing text comes from
 * one static class.
 */
using System;
using UnityEngine;

namespace Broadside;

/// <summary>
///     A hammock hung by its two ends, 2.2 to 4 m apart, with the sling 0.2 to 1.3 m over the floor.
///     An end on a floor, deck or the ground stands on a post; one on a wall, beam, ceiling, post or
///     mast hangs from an iron hook. State on the piece: <c>bs_hammock</c>, a spec
///     <c>hm1|bars|end|end</c>, each end <c>P|H;rope;base;face</c> with its points as <c>x,y,z</c>.
/// </summary>
public sealed class KwHammockSpec
{
    public const string Key = "bs_hammock";
    /// <summary>
    /// Version tag written first by ToString; TryParse rejects any text whose first field differs.
    /// </summary>
    private const string Head = "hm1";

    /// <summary>
    /// The spec's frame treats +z as up: Post lifts the rope 1.25 along z, and a parsed face of
    /// near-zero length falls back to this.
    /// </summary>
    private static readonly Vector3 Up = new(0, 0, 1);

    /// <summary>The hammock the buildmenu offers: two posts either side, 0.79 m of bar at each end.</summary>
    public static KwHammockSpec Standard { get; } = new(Post(-1), Post(1), 0.79f);

    /// <summary>
    /// Takes the values as given with no checks; only TryParse enforces a minimum span.
    /// </summary>
    public KwHammockSpec(KwHammockMount a, KwHammockMount b, float bars)
    {
        A = a;
        B = b;
        Bars = bars;
    }

    /// <summary>The end at -x.</summary>
    public KwHammockMount A { get; }

    /// <summary>The end at +x.</summary>
    public KwHammockMount B { get; }

    /// <summary>The bar out each end's cloth.</summary>
    public float Bars { get; }

    /// <summary>Where the hammock hangs, midway between its ropes.</summary>
    public Vector3 Middle => (A.Rope + B.Rope) * 0.5f;

    /// <summary>
    /// Measured along x alone, so B must sit at larger x than A. For Standard the ropes are at
    /// -1.16 and 1.16, giving 2.32.
    /// </summary>
    public float Span => B.Rope.x - A.Rope.x;

    /// <summary>The length of the sling between the two ends, <see cref="KwHammockShape.ClothFor" />.</summary>
    public float Cloth => KwHammockShape.ClothFor(Span);

    /// <summary>True when at least one end is a hook, which is what says the hammock can come down.</summary>
    public bool Hooks => !(A.Post && B.Post);

    /// <summary>What the two ends are, for the messages and the description.</summary>
    public string Says => A.Post && B.Post ? "two posts"
        : A.Post || B.Post ? "a post and an iron hook" : "two iron hooks";

    /// <summary>
    /// end is -1 or 1. Post(1) gives the rope at (1.16, 0, 1.25), 0.14 inward from a base at (1.3,
    /// 0, 0), facing Up.
    /// </summary>
    private static KwHammockMount Post(float end) =>
        new(true, new Vector3(end * (1.3f - 0.14f), 0, 1.25f),
            new Vector3(end * 1.3f, 0, 0), Up);

    /// <summary>
    /// Standard writes as hm1|0.79|P;-1.16,0,1.25;-1.3,0,0;0,0,1|P;1.16,0,1.25;1.3,0,0;0,0,1. F
    /// keeps at most three decimals, so a round trip drops precision beyond a millimetre.
    /// </summary>
    public override string ToString() =>
        string.Join("|", Head, F(Bars), Text(A), Text(B));

    private static string Text(KwHammockMount m) =>
        string.Join(";", m.Post ? "P" : "H", V(m.Rope), V(m.Base), V(m.Face));

    private static string V(Vector3 v) => F(v.x) + "," + F(v.y) + "," + F(v.z);

    private static string F(float value) =>
        value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    public static bool TryParse(string text, out KwHammockSpec spec)
    {
        // Set before any check so that a failed parse still hands back a usable default.
        spec = Standard;
        // Null becomes empty, which splits into one part and fails the count check.
        var p = (text ?? "").Split('|');
        // Needs exactly four fields, and the ends at least 0.5 apart along x with B to the right.
        // The 2.2 to 4 m bounds quoted in messages are not checked here.
        if (p.Length != 4 || p[0] != Head
                          || !Number(p[1], out var bars) || !Mount(p[2], out var a)
                          || !Mount(p[3], out var b) || b.Rope.x - a.Rope.x < 0.5f)
            return false;
        spec = new KwHammockSpec(a, b, bars);
        return true;
    }

    private static bool Mount(string text, out KwHammockMount mount)
    {
        mount = default;
        var p = text.Split(';');
        // && binds tighter than ||, so this means four parts are required and the tag must be P or
        // H.
        if (p.Length != 4 || p[0] != "P" && p[0] != "H")
            return false;
        if (!Point(p[1], out var rope) || !Point(p[2], out var ground) || !Point(p[3], out var face))
            return false;
        // A face vector of near-zero length cannot be normalized, so it becomes Up instead.
        mount = new KwHammockMount(p[0] == "P", rope, ground, face.sqrMagnitude > 1e-6f ? face.normalized : Up);
        return true;
    }

    private static bool Point(string text, out Vector3 point)
    {
        point = Vector3.zero;
        var p = text.Split(',');
        if (p.Length != 3 || !Number(p[0], out var x) || !Number(p[1], out var y) || !Number(p[2], out var z))
            return false;
        point = new Vector3(x, y, z);
        return true;
    }

    /// <summary>
    /// NumberStyles.Float accepts a sign, a decimal point and an exponent. NaN and infinities are
    /// refused so they never reach a Vector3.
    /// </summary>
    private static bool Number(string text, out float value) =>
        float.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) &&
        !float.IsInfinity(value);
}

/// <summary>
///     The hammock tool's click: the first click, the second, and stopping in between. A failed
///     second click says why and waits for another.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Player), "TryPlacePiece")]
public static class KwHammockTool
{
    public static KwHammockClick? Pending => pending;
    /// <summary>
    /// The accepted first click, kept between the two clicks; null means the next click is a first
    /// one.
    /// </summary>
    private static KwHammockClick? pending;

    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        // Returning true lets the game place every other piece as usual.
        if (piece == null || piece.name != "BS_hammock")
            return true;
        // Click's answer becomes TryPlacePiece's result, and it is true only when a hammock was
        // actually placed.
        __result = PatchGuard.Guard.Run("Broadside hammock", Click, __instance, piece);
        // Skips the game's own placement, which would drop the piece at a single click.
        return false;
    }

    /// <summary>The hammock piece in hand, or null.</summary>
    public static Piece? Held(Player player)
    {
        var piece = player.InPlaceMode() ? player.GetSelectedPiece() : null;
        return piece != null && piece.name == "BS_hammock" ? piece : null;
    }

    private static bool Click(Player player, Piece piece)
    {
        if (pending != null)
            return Second(player, piece, pending);
        var first = KwHammockAim.Click(player);
        // A refused first click leaves pending empty, so the next click is read as a first one
        // again.
        return first == null || first.Why != null
            ? Say(player, first?.Why ?? KwHammockWords.AimFirst)
            : Begin(player, first);
    }

    private static bool Begin(Player player, KwHammockClick first)
    {
        pending = first;
        return Say(player, KwHammockWords.Started(first));
    }

    private static bool Second(Player player, Piece piece, KwHammockClick first)
    {
        // The first end's ship is gone, so the pending click is dropped with a message rather than
        // retried.
        if (first.Lost)
        {
            Cancel(KwHammockWords.ShipGone);
            return false;
        }

        var second = KwHammockAim.Click(player);
        // A refused second click keeps pending, so the player can aim again without redoing the
        // first end.
        if (second == null || second.Why != null)
            return Say(player, second?.Why ?? KwHammockWords.AimSecond);
        var plan = KwHammockPlan.Make(first, second, true);
        return plan.Why == null && plan.Spec != null ? Hang(player, piece, plan) : Say(player, plan.Why ?? KwHammockWords.AimSecond);
    }

    private static bool Hang(Player player, Piece piece, KwHammockPlan plan)
    {
        var (at, turn) = plan.Drawn;
        // Mirrors the game's rule: no cost when an inventory or no-cost cheat applies, unless the
        // bypass flag is set.
        var noCost = (player.m_inventory.ItemCheated(piece.m_resources, -1, true) || player.NoCostCheat())
                     && !PlayerProfile.s_bypassCheatChecks;
        Game.instance.IncrementPlayerStat(PlayerStatType.Builds, 1f, noCost);
        Game.instance.GetPlayerProfile().IncrementStatBuildPiecePlaced(piece.m_name, 1f, noCost);
        player.PlacePiece(piece, at, turn, true, noCost);
        // Cleared before the lookup, so even when the piece is not found the next click starts
        // fresh.
        pending = null;
        var placed = Newest(piece.name, player.GetPlayerID());
        if (placed == null)
        {
            Log.Warn("Broadside: the hammock just placed was not found; it stands as two posts.");
            return true;
        }

        // Gives the placed piece its spec, then ties it to the ship when the plan had one.
        KwHammock.Take(placed.gameObject, plan.Spec);
        if (plan.Ship != null)
            KwShipRider.Place(placed.gameObject, plan.Ship);
        Say(player, KwHammockWords.Hung(plan));
        return true;
    }

    private static Piece? Newest(string prefab, long creator)
    {
        var pieces = Piece.s_allPieces;
        // Looks only at the last registered piece, the one PlacePiece just added. It is returned
        // only if its prefab name and creator match, otherwise null.
        var found = pieces.Count > 0 ? pieces[pieces.Count - 1] : null;
        return found != null && Utils.GetPrefabName(found.gameObject) == prefab
            && found.GetCreator() == creator
            ? found
            : null;
    }

    /// <summary>
    /// Passing null words clears the pending click without a message.
    /// </summary>
    public static void Cancel(string? words)
    {
        pending = null;
        if (words != null && Player.m_localPlayer != null)
            Say(Player.m_localPlayer, words);
    }

    /// <summary>
    /// Always false, so a click that only shows a message reports that nothing was placed.
    /// </summary>
    private static bool Say(Player player, string text)
    {
        player.Message(MessageHud.MessageType.Center, text);
        return false;
    }
}

/// <summary>
/// Draws the hammock's placement preview with one shared object and one mesh at a time, tinted red
/// when refused.
/// </summary>
public static class KwHammockView
{
    private static GameObject? shown;
    private static Mesh? mesh;

    /// <summary>
    /// The key holds the spec text and whether it was refused, so an unchanged plan only moves the
    /// preview.
    /// </summary>
    public static void Whole(KwHammockPlan plan)
    {
        var spec = plan.Spec;
        var (at, turn) = plan.Drawn;
        Show("whole|" + spec + "|" + (plan.Why != null), at, turn, plan.Why != null,
            () => WholeMesh(spec));
    }

    /// <summary>One end as it is drawn.</summary>
    public static void End(KwHammockClick end)
    {
        var up = end.Up;
        var normal = end.Face;
        var view = GameCamera.instance != null ? GameCamera.instance.transform.forward : Vector3.forward;
        // A post is oriented by the camera's view and a hook by the surface normal, each flattened
        // against up.
        var along = KwHammockRules.Flat(end.Post ? view : normal, up);
        // A normal nearly parallel to up (a ceiling, say) flattens to almost nothing, so the
        // camera view is used instead.
        if (along.sqrMagnitude < 0.01f)
            along = KwHammockRules.Flat(view, up);
        var turn = Quaternion.LookRotation(along.sqrMagnitude > 1e-6f ? along.normalized : Vector3.forward, up);
        // The face is given in the end's own turned frame, which is the frame the end mesh is
        // built in.
        var mount = Mount(end.Post, KwHammockShape.Kit(Quaternion.Inverse(turn) * normal).normalized);
        var (at, rot) = KwHammockAim.Drawn(end.Ship, end.At, turn);
        // The hook key rounds the face to two decimals, so small aim jitter does not rebuild the
        // mesh.
        Show(end.Post ? "post" : $"hook|{mount.Face.x:F2},{mount.Face.y:F2},{mount.Face.z:F2}",
            at, rot, false, () => EndMesh(mount));
    }

    public static void Hide()
    {
        // Only hides the object; the mesh and key stay, so showing the same key again skips the
        // rebuild.
        if (shown != null && shown.activeSelf)
            shown.SetActive(false);
    }

    /// <summary>
    /// A post sits at the local origin with its rope 0.14 along x and 1.25 up, the same offsets
    /// Standard uses.
    /// </summary>
    private static KwHammockMount Mount(bool post, Vector3 face) => post
        ? new KwHammockMount(true, new Vector3(0.14f, 0, 1.25f),
            Vector3.zero, Up)
        : new KwHammockMount(false, KwHammockParts.HookRope(Vector3.zero, face, Up), Vector3.zero, face);

    private static Mesh WholeMesh(KwHammockSpec spec)
    {
        var build = new MeshBuilder(Vector3.zero);
        KwHammockParts.Posts(build, spec);
        KwHammockParts.Hooks(build, spec);
        KwHammockShape.Preview(build, new KwHammockSling(spec));
        return build.ToMesh("bs_hammock_preview");
    }

    private static Mesh EndMesh(KwHammockMount mount)
    {
        var build = new MeshBuilder(Vector3.zero);
        if (mount.Post)
            KwHammockParts.Post(build, mount);
        else
            KwHammockParts.Hook(build, mount);
        return build.ToMesh("bs_hammock_end_preview");
    }

    /// <summary>
    /// Position and rotation update on every call, but the mesh and material change only when the
    /// key does.
    /// </summary>
    private static void Show(string key, Vector3 at, Quaternion turn, bool refused, Func<Mesh> build)
    {
        var view = View();
        view.SetActive(true);
        view.transform.SetPositionAndRotation(at, turn);
        if (key == drawn)
            return;
        drawn = key;
        if (mesh != null)
            UnityEngine.Object.Destroy(mesh);
        mesh = build();
        view.GetComponent<MeshFilter>().sharedMesh = mesh;
        view.GetComponent<MeshRenderer>().sharedMaterial = Glass(KwPrefabs.Planks, refused);
    }

    /// <summary>
    /// Created on first use. Resetting drawn to empty makes the first Show always build, as every
    /// key is non-empty.
    /// </summary>
    private static GameObject View()
    {
        if (shown != null)
            return shown;
        shown = new GameObject("KwHammockPreview");
        drawn = "";
        shown.AddComponent<MeshFilter>();
        var renderer = shown.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return shown;
    }

    // One red copy per translucent material, made once and kept for the refused look.
    private static Material Glass(Material? solid, bool refused)
    {
        var clear = KwPreview.Glass(solid);
        // A solid look, or no translucent material, needs no tint.
        if (!refused || clear == null)
            return clear;
        // Builds a red copy of each translucent material once and caches it, so switching back and
        // forth does not keep making materials.
        return red.TryGetValue(clear, out var tint) ? tint : red[clear] = new Material(clear) { color = Refused };
    }

    /// <summary>
    /// Red-orange at 45 percent opacity.
    /// </summary>
    private static readonly Color Refused = new(1f, .32f, .25f, .45f);
    private static readonly System.Collections.Generic.Dictionary<Material, Material> red = new();

    private static readonly Vector3 Up = new(0, 0, 1);

    /// <summary>
    /// Key of the mesh now shown; an empty key matches nothing.
    /// </summary>
    private static string drawn = "";
}

/// <summary>
///     Every word the hanging says: the two clicks, the bounds, and what a refusal means on the way.
/// </summary>
public static class KwHammockWords
{
    /// <summary>
    /// Appended to every message shown while a first end is pending.
    /// </summary>
    private const string CancelKeys = " (right click or Esc cancels)";
    public const string Cancelled = "Hammock cancelled";
    public const string AimFirst = "Aim at a floor or the ground for a post, or at a wall, beam or ceiling for an iron hook";
    public const string AimSecond = "Aim where the other end goes";
    public const string OnWater = "Not on the water";
    public const string Moving = "Not on something that moves";
    public const string TooFarAway = "Too far away";
    public const string TwoShips = "Both ends on the same ship, or both off it";
    public const string ShipNotReady = "This ship is not ready to build on yet; try again in a moment";
    public const string ShipGone = "The ship the first end was on is gone; hammock cancelled";
    public const string NoFloor = "Hang it over a floor, a deck or the ground";
    public static string TooClose(float apart) =>
        $"Too close: the ends are {apart:0.0} m apart ({2.2f:0.0} m at least)";

    public static string TooFar(float apart) =>
        $"Too far: the ends are {apart:0.0} m apart ({4f:0} m at most)";

    public static string Uneven(float rise, float most) =>
        $"Too uneven: one end is {rise:0.0} m higher than the other ({most:0.0} m at most)";

    /// <summary>
    /// A sling that would hang below the floor gives a negative over, which shows as 0.00.
    /// </summary>
    public static string TooLow(float over) =>
        $"Too low: the sling would hang {Mathf.Max(0, over):0.00} m over the floor " +
        $"({0.2f:0.0} m at least)";

    public static string TooHigh(float over) =>
        $"Too high: the sling would hang {over:0.0} m over the floor " +
        $"({1.3f:0.0} m at most)";

    public static string InTheWay(string what) => $"{what} is in the way";

    public static string Started(KwHammockClick first) =>
        $"First end: {first.Says}. Now click where the other end goes, " +
        $"{2.2f:0.0} to {4f:0} m away" + CancelKeys;

    public static string Hung(KwHammockPlan plan) =>
        "Hammock hung, " + plan.Says;

    /// <summary>What the hover message says, ending on what the click will do.</summary>
    public static string Live(KwHammockClick? first, KwHammockClick? aim, KwHammockPlan? plan)
    {
        // Before the first click, the aim's refusal takes priority over the offer to set an end.
        if (first == null)
            return aim == null ? AimFirst : aim.Why ?? $"Click to set the first end here: {aim.Says}";
        var fixedEnd = $"First end: {first.Says}.\n";
        // With no plan yet, the aim's refusal or the general prompt is shown; with a plan, its
        // refusal or what clicking would hang.
        return plan == null
            ? fixedEnd + (aim?.Why ?? AimSecond) + CancelKeys
            : fixedEnd + (plan.Why ?? plan.Says + ": click to hang it") + CancelKeys;
    }

    /// <summary>The hammock's description, which reads the two clicks.</summary>
    public static readonly string Description =
        $"A hide hammock, hung by its two ends: click where one end goes, then the other, " +
        $"{2.2f:0.0} to {4f:0} m apart. " +
        "An end on a floor, a deck or the ground stands on a post; one on a wall, beam, ceiling, post or " +
        "mast hangs from an iron hook, and the hammock comes down if what holds a hook goes. " +
        "A bed to sleep in and wake at, on land or aboard a launched ship, where it rides the ship and " +
        "needs no fire.";
}
