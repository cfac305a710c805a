using System;
using UnityEngine;

namespace Broadside;

/// Decides what the player may put aboard a hull that is under way, and the rule for letting go of
/// what rides.
public static class KwShipRiderRules {
    /// Seconds a rider's hull may be missing before the rider lets go.
    public const float Patience = 60f;

    /// The refusal shown while building on ships is off: only the ship fittings go aboard.
    public const string OnlyCannons = "Only ship cannons, crates, ammunition piles, hammocks and net winches are built on a launched ship";

    /// The refusal shown while building on ships is on, for what still may not go aboard.
    public const string NotAboard = "This is not built on a launched ship";

    /// The refusal to show when the player is aimed at one.
    public static string Refusal => KwSettings.BuildingOnShips ? NotAboard : OnlyCannons;

    /// Whether a given prefab rides a launched hull: the ship fittings, or with anyPiece any piece but
    /// this mod's own, as long as it is no water piece, no ground piece and does not move itself.
    public static bool Rides(string prefab, bool waterPiece, bool groundPiece, bool movesItself, bool anyPiece) {
        // && binds tighter than ||, so anyPiece opens the list to every prefab but a KW_ one. The
        // BS_ fittings ride whatever anyPiece says. A KW_ piece is then neither ridden nor
        // refused, so Aimed is false for it.
        bool pickable = prefab.StartsWith("BS_cannon_", StringComparison.Ordinal) ||
            prefab.StartsWith("BS_crate_", StringComparison.Ordinal) ||
            prefab.StartsWith("BS_pile_", StringComparison.Ordinal) ||
            prefab.StartsWith("BS_hammock", StringComparison.Ordinal) ||
            prefab.StartsWith("BS_trawl_", StringComparison.Ordinal) ||
            anyPiece && !Dock(prefab);
        // These three exclusions hold for the named fittings too. A BS_cannon_ that is a water
        // piece, a ground piece or moves itself does not ride.
        return pickable && !waterPiece && !groundPiece && !movesItself;
    }

    /// Whether a piece the player is aiming at rides a launched hull.
    public static bool Rides(Piece piece) => Rides(Utils.GetPrefabName(piece.gameObject), piece.m_waterPiece, Ground(piece), Moves(piece),KwSettings.BuildingOnShips);

    /// Whether a piece is refused aboard: it does not ride, is no ground piece and is none of this
    /// mod's own pieces.
    public static bool Refused(string prefab, bool groundPiece, bool rides) => !rides && !groundPiece && !Dock(prefab);

    /// Handed a piece, with the rider test above.
    public static bool Refused(Piece piece) => Refused(Utils.GetPrefabName(piece.gameObject), Ground(piece), Rides(piece));

    /// Whether a piece either rides a launched hull or is refused aboard one.
    public static bool Aimed(Piece piece) => Rides(piece) || Refused(piece);

    /// Whether a held rider lets go now: its hull was destroyed, or the hull has been missing longer
    /// than Patience while the area is ready.
    public static bool Released(bool shipDestroyed, float missingFor, bool areaReady) => shipDestroyed || missingFor > Patience && areaReady;

    /// Whether a prefab is one of this mod's own KW_ pieces.
    private static bool Dock(string prefab) => prefab.StartsWith("KW_", StringComparison.Ordinal);

    /// Whether any of a piece's ground flags is set.
    private static bool Ground(Piece piece) =>
        piece.m_groundPiece || piece.m_groundOnly || piece.m_cultivatedGroundOnly || piece.m_vegetationGroundOnly;

    /// Whether a piece is a ship, a cart or an item drop.
    private static bool Moves(Piece piece) =>
        piece.GetComponent<Ship>() != null || piece.GetComponent<Vagon>() != null || piece.GetComponent<ItemDrop>() != null;
}
