/*
 * Does the extra work for the two blueprint pieces that need more than copying: a rail gets shield
 * hooks through the ship's KwShipShields, and a name board is built as one.
 */
using UnityEngine;

namespace Broadside;

// The pieces that are done to, rather than simply fitted: a rail holds
// shields, and a name board is made into one.
public static class KwShipDress
{
    private const string Rail = "KW_gen_rail";

    public static void Fit(Transform ship, Transform holder, KwBpPiece piece)
    {
        // Any other prefab matches neither test, and nothing happens for it.
        if (piece.Prefab == Rail)
        {
            KwShipBody.Step("Broadside ship shield hooks", () =>
                KwShipShields.Of(ship).Rail(holder, piece));
        }
        else if (piece.Prefab == "KW_nameboard")
        {
            KwShipBody.Step("Broadside ship name board", () =>
                KwShipNameBoard.Make(ship, holder, piece));
        }
    }
}
