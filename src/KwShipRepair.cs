using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>
/// One piece of repair work. A is the main index - the hole, the railing piece or the rig piece.
/// </summary>
public readonly struct KwRepairStep
{
    /// <summary>
    /// The values double as the order of work: patched holes first, fallen rig last.
    /// </summary>
    public const int Patched = 0;
    public const int Hole = 1;
    public const int Rail = 2;
    public const int Rig = 3;
    public const int Fallen = 4;

    public KwRepairStep(int kind, int a, int b, int c, Vector3 at) { Kind = kind; A = a; B = b; C = c; At = at; }

    public int Kind { get; }
    public int A { get; }
    public int B { get; }
    public int C { get; }
    public Vector3 At { get; }

    /// <summary>Equal where the same piece of work would be asked for twice, so the wait and the words can be done only the once.</summary>
    public string Key => System.FormattableString.Invariant($"{Kind}:{A}:{B}:{C}");
}

/// <summary>
/// What can be mended, ordered by kind and then by how near it lies to where the hammer is aimed.
/// </summary>
public static class KwShipRepairPlan
{
    public static List<KwRepairStep> Of(List<KwHullHole> holes, ICollection<int> patched,
                                        List<KwRailStretch> stretches, ICollection<(int Piece, int Part)> broken,
                                        KwRigParts parts, List<KwRigMark> marks, Vector3 aim)
    {
        List<KwRepairStep> steps = new List<KwRepairStep>();
        foreach (KwHullHole hole in holes)
        {
            steps.Add(new KwRepairStep(patched.Contains(hole.Id) ? KwRepairStep.Patched : KwRepairStep.Hole, hole.Id, 0, 0, hole.Place));
        }
        foreach (KwRailStretch stretch in stretches)
        {
            if (!broken.Contains((stretch.Piece, stretch.Part))) { continue; }
            steps.Add(new KwRepairStep(KwRepairStep.Rail, stretch.Piece, stretch.Part, 0, (stretch.A + stretch.B) / 2f + stretch.Up * 0.39f));
        }
        if (parts != null) { Rig(steps, parts, marks); }

        // Kind comes first; inside a kind the nearest to the aim point comes first, by squared
        // distance.
        steps.Sort((x, y) => x.Kind != y.Kind ? x.Kind.CompareTo(y.Kind) : (x.At - aim).sqrMagnitude.CompareTo((y.At - aim).sqrMagnitude));
        return steps;
    }

    /// <summary>
    /// What still wants doing to the rig, once per piece and part, with pieces torn clean off asked for last.
    /// </summary>
    private static void Rig(List<KwRepairStep> steps, KwRigParts parts, List<KwRigMark> marks)
    {
        // Pieces marked 'x' are skipped in the loop below and get one Fallen step each, after all
        // else.
        HashSet<int> fallen = new HashSet<int>(marks.FindAll(m => m.Type == 'x').ConvertAll(m => m.Piece));
        HashSet<string> asked = new HashSet<string>();
        foreach (KwRigMark mark in marks)
        {
            KwRigPiece piece = parts.Get(mark.Piece);
            if (piece == null || fallen.Contains(mark.Piece)) { continue; }

            (char what, int part) = Mend(mark, piece);
            KwRepairStep step = new KwRepairStep(KwRepairStep.Rig, piece.Index, part, what, Middle(piece));
            // Several marks can ask the same mend of a piece; the Key keeps only the first.
            if (asked.Add(step.Key)) { steps.Add(step); }
        }
        foreach (KwRigPiece piece in parts.Pieces)
        {
            if (fallen.Contains(piece.Index)) { steps.Add(new KwRepairStep(KwRepairStep.Fallen, piece.Index, 0, 0, piece.ToShip(piece.Main.A))); }
        }
    }

    /// <summary>Which part of a rig piece a mark asks to be mended, and how.</summary>
    public static (char What, int Part) Mend(KwRigMark mark, KwRigPiece piece)
    {
        if (mark.Type == 'h') { return ('h', mark.Part); }
        // A "cap" piece mends as a whole whatever part was marked, unless the mark is 'h'.
        if (piece.Kind == "cap") { return ('c', -1); }
        if (mark.Type == 'r') { return ('r', -1); }
        return (mark.Type, mark.Part);
    }

    /// <summary>The middle of the main collider.</summary>
    private static Vector3 Middle(KwRigPiece piece) => (piece.ToShip(piece.Main.A) + piece.ToShip(piece.Main.C)) / 2f;

    public static string Words(KwRepairStep step, KwRigParts parts)
    {
        KwRigPiece piece = parts?.Get(step.A);
        switch (step.Kind)
        {
            case KwRepairStep.Patched: return "The patch comes off and the hole is mended";
            case KwRepairStep.Hole: return "A hole in the hull is mended";
            case KwRepairStep.Rail: return "A railing is mended";
            case KwRepairStep.Fallen: return (piece?.Called ?? "The rig") + " is put back";
            // C holds the char from Mend, so 'h' here is compared as its char code.
            default: return (step.C == 'h' ? "A sail" : piece?.Called ?? "The rig") + " is mended";
        }
    }
}

/// <summary>
/// Remembers which steps were just asked for, so the next swing goes on to the next one rather than the same again.
/// </summary>
internal static class KwShipRepairAsked
{
    /// <summary>Long enough for the colliders holding a place to be rebuilt, so it is not asked for twice in the same breath.</summary>
    public const float Wait = 1.5f;
    private static readonly Dictionary<string, float> asked = new Dictionary<string, float>();

    public static bool Waiting(Object ship, KwRepairStep step) =>
        asked.TryGetValue(Key(ship, step), out float when) && Time.time - when < Wait;

    public static void Mark(Object ship, KwRepairStep step)
    {
        // Clearing everything past 64 keys keeps the map small; at worst a step is asked for again
        // early.
        if (asked.Count > 64) { asked.Clear(); }
        asked[Key(ship, step)] = Time.time;
    }

    /// <summary>
    /// The instance id keeps equal steps on two ships apart.
    /// </summary>
    private static string Key(Object ship, KwRepairStep step) => ship.GetInstanceID() + "/" + step.Key;
}

/// <summary>
/// What one strike with the hammer decides.
///
/// The aimed part is only asked for when the hammer is aimed at a part of this ship; otherwise the planned work is asked for.
/// </summary>
internal sealed class KwShipRepairWork
{
    /// <summary>
    /// Width around the camera ray within which a hole still counts as looked at.
    /// </summary>
    public const float HoleMargin = 0.4f;
    /// <summary>How far past the strike point a hole may lie and still be the one struck.</summary>
    public const float HoleNear = 1f;
    /// <summary>
    /// A broken railing further than this from the strike point is not taken as aimed at.
    /// </summary>
    public const float RailNear = 1.2f;
    public const float Behind = 1f;

    private readonly Player me;
    private readonly KwHullHoles holes;
    private readonly KwShipRails rails;
    private readonly KwRigDamage rig;
    private readonly Transform ship;
    private readonly Collider aimed;
    private readonly Vector3 point;
    private readonly bool rigAimed;
    private readonly bool onShip;

    public KwShipRepairWork(KwHullHoles holes, Player me)
    {
        this.holes = holes;
        this.me = me;
        ship = holes.transform;
        rails = holes.GetComponent<KwShipRails>();
        rig = holes.GetComponent<KwRigDamage>();
        // Also sets point and rigAimed, which the other fields and methods rely on.
        aimed = KwRigDamageMend.Aimed(me, out point, out rigAimed);
        // Aiming at another ship or at nothing leaves only the planned work.
        onShip = aimed != null && aimed.GetComponentInParent<KwHullHoles>() == holes;
    }

    /// <summary>True if anything was asked for.</summary>
    public bool Next() => Aimed() || Planned();

    /// <summary>The part the swing actually landed on, if there was one.</summary>
    private bool Aimed()
    {
        if (!onShip) { return false; }
        // A rig mend counts as done here even though no step is marked as asked.
        if (rigAimed && rig != null && KwRigMendAsk.Part(rig, aimed, me)) { return Tell("The rig is mended where the hammer struck"); }

        // A hole is preferred over a railing when both lie near the strike.
        KwRepairStep? step = AimedHole() ?? AimedRail();
        if (step != null) { return Ask(step.Value); }

        // Otherwise the swing falls to whatever on the deck has been knocked over.
        return rig != null && KwRigMendAsk.Deck(rig, point, me) && Tell("The rig is being put back");
    }

    /// <summary>
    /// The hole the camera looks along, up to a little past the strike point, or else the hole nearest the strike point.
    /// </summary>
    private KwRepairStep? AimedHole()
    {
        Transform camera = GameCamera.instance.transform;
        Vector3 eye = ship.InverseTransformPoint(camera.position);
        Vector3 direction = ship.InverseTransformDirection(camera.forward);
        int hole = KwHoleAim.Find(holes.Holes, eye, direction.normalized, HoleMargin,
                                  Vector3.Distance(camera.position, point) + HoleNear, out _);
        if (hole < 0) { hole = KwHoleAim.Nearest(holes.Holes, ship.InverseTransformPoint(point), HoleNear); }
        return hole >= 0 ? HoleStep(holes.Holes[hole]) : (KwRepairStep?)null;
    }

    private KwRepairStep HoleStep(KwHullHole hole) =>
        new KwRepairStep(holes.Patches != null && holes.Patches.Covers(hole.Id) ? KwRepairStep.Patched : KwRepairStep.Hole,
                         hole.Id, 0, 0, hole.Place);

    private KwRepairStep? AimedRail()
    {
        if (rails == null || !rails.AnyBroken) { return null; }
        Vector3 local = ship.InverseTransformPoint(point);
        int nearest = -1;
        float best = RailNear;
        for (int i = 0; i < rails.Stretches.Count; i++)
        {
            KwRailStretch s = rails.Stretches[i];
            float distance = s.Distance(local);
            if (distance < best && rails.Broken.Contains((s.Piece, s.Part))) { nearest = i; best = distance; }
        }
        // The step's place is the strike point, not the board's middle; only its Key is used for
        // the wait.
        return nearest >= 0 ? new KwRepairStep(KwRepairStep.Rail, rails.Stretches[nearest].Piece, rails.Stretches[nearest].Part, 0, local) : null;
    }

    /// <summary>The planned steps in order, skipping those asked for too recently.</summary>
    private bool Planned()
    {
        foreach (KwRepairStep step in Plan())
        {
            // Steps marked in the last 1.5 seconds are passed over so a second swing goes on to
            // the next one.
            if (!KwShipRepairAsked.Waiting(holes, step) && Ask(step)) { return true; }
        }
        return false;
    }

    private List<KwRepairStep> Plan()
    {
        // Off the ship the player's own position orders the work by nearness.
        Vector3 aim = ship.InverseTransformPoint(onShip ? point : me.transform.position);
        return KwShipRepairPlan.Of(holes.Holes, holes.Patches != null ? holes.Patches.Shown : NoPatches,
                                   rails?.Stretches ?? NoStretches, rails?.Broken ?? NoBroken,
                                   rig?.Parts, rig?.Marks ?? NoMarks, aim);
    }

    private bool Ask(KwRepairStep step)
    {
        if (!Send(step)) { return false; }
        // Marked only after a send succeeds, so a refused rig mend can be tried again at once.
        KwShipRepairAsked.Mark(holes, step);
        return Tell(KwShipRepairPlan.Words(step, rig?.Parts));
    }

    private bool Send(KwRepairStep step)
    {
        switch (step.Kind)
        {
            case KwRepairStep.Patched:
            case KwRepairStep.Hole: holes.AskMend(step.A); return true;
            case KwRepairStep.Rail:
                // The RPC goes to the ship owner; without a ZNetView nothing is sent, yet the step
                // still counts as asked.
                holes.GetComponent<ZNetView>()?.InvokeRPC(KwShipRails.MendRpc, step.A, step.B);
                return true;
            case KwRepairStep.Rig: return rig != null && KwRigMendAsk.Mend(rig, step.A, step.B, (char)step.C);
            default: { KwRigPiece fallen = rig?.Parts.Get(step.A); return fallen != null && KwRigMendAsk.Raise(rig, fallen, me); }
        }
    }

    /// <summary>Tells the player what was asked for and how much is left to mend. Always true.</summary>
    private bool Tell(string words)
    {
        // Counted after Mark, so the step just asked for is not among those left.
        int left = Plan().FindAll(s => !KwShipRepairAsked.Waiting(holes, s)).Count;
        me.Message(MessageHud.MessageType.TopLeft, left > 0 ? $"{words} ({left} more to mend)" : $"{words}: nothing more to mend");
        return true;
    }

    private static readonly List<KwRailStretch> NoStretches = new List<KwRailStretch>();
    private static readonly HashSet<(int, int)> NoBroken = new HashSet<(int, int)>();
    private static readonly List<KwRigMark> NoMarks = new List<KwRigMark>();
    private static readonly HashSet<int> NoPatches = new HashSet<int>();
}

/// <summary>
/// When the local player repairs a piece of a ship with hull holes in build mode, asks for the next repair that ship needs.
/// </summary>
[HarmonyPatch]
public static class KwShipRepair
{
    /// <summary>Least time between two swings that ask for work.</summary>
    private const float Every = 0.15f;
    private static float last = -99f;

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Repair))]
    [HarmonyPostfix]
    private static void Repaired(WearNTear __instance, ref bool __result)
    {
        Player me = Player.m_localPlayer;
        // At most one asking swing every 0.15 seconds, and only in build mode on a piece with hull
        // holes.
        if (me == null || !me.InPlaceMode() || GameCamera.instance == null || Time.time - last < Every
            || !__instance.TryGetComponent(out KwHullHoles holes))
        {
            return;
        }
        try
        {
            KwShipRepairWork work = new KwShipRepairWork(holes, me);
            if (!work.Next()) { return; }

            last = Time.time;
            // Reported as a repair so the game treats the swing as having done work.
            __result = true;
        }
        catch (System.Exception error) { PatchGuard.Guard.Report(error, "Broadside ship repair"); }
    }
}
