namespace Broadside;

using UnityEngine;

/// Asks the game whether the player has a single requirement, through a
/// hidden placeholder piece, and takes a cost unless building is free in
/// this world.
public static class KwGamePay
{
    static Piece asker;

    public static bool Has(Player player, Piece.Requirement need)
    {
        Piece piece = Asker();
        // HaveRequirements checks a piece's whole list, so the placeholder carries only this need;
        // finally empties it even if the call throws.
        piece.m_resources = new[] { need };
        try { return player.HaveRequirements(piece, Player.RequirementMode.CanBuild); }
        finally { piece.m_resources = new Piece.Requirement[0]; }
    }

    public static void Take(Player player, Piece.Requirement[] cost)
    {
        if (cost.Length != 0 && !Free()) player.ConsumeResources(cost, 0);
    }

    /// <summary>
    /// With no zone system, building is never treated as free.
    /// </summary>
    static bool Free() =>
        ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);

    static Piece Asker()
    {
        if (asker != null) return asker;
        var holder = new GameObject("KwGamePay");
        // Kept inactive so the Piece never wakes; it outlives scene loads so the static reference
        // stays live.
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        asker = holder.AddComponent<Piece>();
        asker.m_name = "Broadside cost";
        return asker;
    }
}
