using UnityEngine;

namespace Broadside;

/// <summary>
///     Doors and windows in a ship that is in the water: the doorway and window tools point at an
///     opening part, and the edit that comes back changes one piece's saved value at a time.
/// </summary>
public sealed class KwSeaOpenings : KwSeaKind
{
    public const string Kind = "opening";

    public override string Name => Kind;

    public override bool Owns(KwBpPiece piece)
    {
        return KwSeaOpeningPart.Takes(piece);
    }

    /// <summary>The doorway and window tools.</summary>
    public override bool Serves(string tool)
    {
        return tool == "doorway" || tool == "window";
    }

    public override bool DrawsOwn(KwBpPiece piece)
    {
        return KwSeaOpeningPart.Takes(piece);
    }

    public override void Build(KwSeaShip ship)
    {
        KwSeaOpeningLooks.Build(ship);
    }

    public override System.Collections.Generic.IEnumerable<bool> Building(KwSeaShip ship)
    {
        return KwSeaOpeningLooks.Building(ship);
    }

    /// <summary>
    ///     A click out of reach is refused unless the form is open; otherwise the doorway or the
    ///     window tool takes it with what the aim sees.
    /// </summary>
    public override bool Click(Player player, string tool, KwSeaAim aim)
    {
        // Out of reach is refused only on a hit; with the form open, clicks are let through to it.
        if (aim.Hit && !aim.Within(player, aim.Point) && !KwForm.IsOpen)
        {
            KwOpeningSession.Say(player, "Too far away");
            // True tells the caller the click was handled, even when it was refused.
            return true;
        }

        KwOpeningSight sight = KwSeaOpeningAim.Of(KwSeaOpeningShip.Of(aim.Ship), aim);
        if (tool == "doorway")
            KwDoorwayTool.Clicked(player, sight);
        else
            KwWindowTool.Clicked(player, sight);
        return true;
    }

    public override bool Hover(Player player, string tool, KwSeaAim aim)
    {
        KwSeaOpeningShip ship = KwSeaOpeningShip.Of(aim.Ship);
        KwOpeningHover.Frame(player, tool, () => KwSeaOpeningAim.Of(ship, aim));
        return true;
    }

    public override void Unhover()
    {
        // With the form open, the ghost and the reads stay, since the form still uses them.
        if (KwForm.IsOpen)
            return;
        KwOpeningGhost.Hide();
        KwOpeningReads.Use(null);
    }

    /// <summary>The door or window the aim points at, or none.</summary>
    public override KwSeaPick Pick(KwSeaAim aim)
    {
        return KwSeaOpeningPick.Of(this, KwSeaOpeningShip.Of(aim.Ship), aim);
    }

    public override KwSeaEdit Removal(KwSeaShip ship, KwSeaPick pick)
    {
        // The pick's Part holds the opening's id, as Picked sets it.
        return KwSeaOpeningPick.Removal(KwSeaOpeningShip.Of(ship), pick.Index, pick.Part);
    }

    /// <summary>Only a part's doors and windows may change at sea.</summary>
    public override string Check(KwSeaShip ship, KwSeaEdit edit)
    {
        return KwSeaOpeningOwner.Check(ship.Blueprint, edit);
    }

    /// <summary>An opening edit adds no new wood.</summary>
    public override bool NewWood(KwSeaChange change)
    {
        return false;
    }

    /// <summary>The owner's word on this edit.</summary>
    public override void Owner(KwSeaShip ship, KwSeaChanges mine, ZDO zdo)
    {
        KwSeaOpeningOwner.Owner(ship, mine, zdo);
    }

    /// <summary>
    ///     The changed parts' doors and windows drawn again, their boxes rebuilt and the ship's
    ///     opening plan redone, with the body's mass kept as it was.
    /// </summary>
    public override void Redraw(KwSeaShip ship, KwSeaChanges mine)
    {
        System.Collections.Generic.List<(int, KwBpPiece)> parts = mine.All.ConvertAll(c => (c.Index, c.New));
        double boards = KwSeaOpeningLooks.Redraw(ship, parts);
        System.Diagnostics.Stopwatch measured = System.Diagnostics.Stopwatch.StartNew();
        // Mass is taken before boxes and plan are redone and put back after, so rebuilt colliders
        // do not change the body's mass.
        KwBodyMass mass = KwBodyMass.Of(ship.Rigid);
        int boxes = 0;
        foreach ((int index, KwBpPiece after) in parts)
            boxes += KwSeaOpeningBoxes.Redraw(ship, index, after).Item2;
        double boxed = measured.Elapsed.TotalMilliseconds;
        KwShipOpenings live = ship.GetComponent<KwShipOpenings>();
        if (live != null)
            live.Replan(ship.Blueprint, ship.Hull, mine.Indices(), ship.Revision);
        mass.Put(ship.Rigid);
        double covered = measured.Elapsed.TotalMilliseconds - boxed;
        // Logged only when the whole redraw took over 4 ms.
        if (boards + measured.Elapsed.TotalMilliseconds > 4d)
            Log.Info($"Broadside: doors and windows of {parts.Count} part(s) drawn again in {boards:0.0} ms, {boxes} boxes in {boxed:0.0} ms, covers in {covered:0.0} ms");
    }
}
