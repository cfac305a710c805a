/*
 * Plugs the rig into the built-ship kinds. Sails, bowsprits and post caps are recognised by
 * prefab, and each hook hands off to a KwSeaRig helper class for tools, picking, checking,
 * redrawing and refunds.
 */
namespace Broadside;

using System.Collections.Generic;

// The rig's kind on a built ship: sails, bowsprits and post caps.
public sealed class KwSeaRig : KwSeaKind
{
    /// <summary>
    /// The same word names the kind of the removal edits that KwSeaRigPick builds.
    /// </summary>
    public const string Kind = "rig";

    public override string Name => Kind;

    public static bool Is(string prefab)
    {
        return prefab == "KW_gen_sail" || prefab == "KW_gen_bowsprit" || KwCaps.Is(prefab);
    }

    public override bool Owns(KwBpPiece piece)
    {
        return Is(piece.Prefab);
    }

    public override bool Serves(string tool)
    {
        return tool == "sail" || tool == "bowsprit" || tool == "cap";
    }

    public override bool Click(Player player, string tool, KwSeaAim aim)
    {
        return KwSeaRigTools.Click(player, tool, aim);
    }

    public override bool Hover(Player player, string tool, KwSeaAim aim)
    {
        return KwSeaRigTools.Hover(player, tool, aim);
    }

    public override void Unhover()
    {
        KwSeaRigGhost.Unhover();
    }

    public override KwSeaPick Pick(KwSeaAim aim)
    {
        return KwSeaRigPick.Of(this, aim);
    }

    /// <summary>
    /// Only the pick's index is used, and the edit removes that one piece.
    /// </summary>
    public override KwSeaEdit Removal(KwSeaShip ship, KwSeaPick pick)
    {
        return KwSeaRigPick.Removal(ship, pick.Index);
    }

    public override string Check(KwSeaShip ship, KwSeaEdit edit)
    {
        return KwSeaRigCheck.Why(ship, edit);
    }

    public override void Redraw(KwSeaShip ship, KwSeaChanges mine)
    {
        KwSeaRigRedraw.Redraw(ship, mine);
    }

    /// <summary>
    /// Redraw sees only this kind's changes, while After sees every kind's, so a rail change can
    /// still reach the bowsprits.
    /// </summary>
    public override void After(KwSeaShip ship, KwSeaChanges all)
    {
        KwSeaRigRedraw.After(ship, all);
    }

    public override void Cost(KwSeaShip ship, KwSeaChanges mine, List<(string, int)> delta)
    {
        KwSeaRigCheck.Refund(ship, mine, delta);
    }
}
