/*
 * Refits a rudder for the boat's blueprint: it works out which gear drives the rudder and the lay
 * it sits in, then applies both. A wheel anywhere in the blueprint is needed for any gear, and
 * without a seated lay the tiller's lay is used.
 */
using UnityEngine;

namespace Broadside;

// What a wheel changes on the rudder standing by it: the linkage it spins by.
public static class KwShipGear
{
    public static void Refit(Transform ship, Transform rudder, KwBlueprint blueprint, KwBpPiece piece, KwRudderFit fit)
    {
        KwRudderGear? gear = Gear(blueprint, piece, fit, out KwRudderLay? lay);
        KwRudder.Refit(rudder.gameObject, fit, lay ?? KwShipTiller.Lay(ship, rudder, fit));
        KwRudderGearLook.Set(rudder.gameObject, gear);
    }

    private static KwRudderGear? Gear(KwBlueprint blueprint, KwBpPiece piece, KwRudderFit fit, out KwRudderLay? lay)
    {
        KwRudderLay? seated = KwRudderLay.Of(piece);
        bool linked = seated is { Geared: true };
        // A geared lay is held back here, so with no wheel on board the rudder falls back to the
        // tiller's lay.
        lay = linked ? null : seated;
        if (!blueprint.Pieces.Exists(p => KwWheel.Is(p.Prefab))) return null;
        KwRudderGear? gear = KwRudderGear.Of(piece);
        // A stored gear is reused only when its linkage matches the seated lay; otherwise a new
        // one is searched, with the first tier used for unknown prefabs.
        if (gear is not null && gear.Linked == linked)
        {
            lay = seated;
            return gear;
        }
        KwRudderTier tier = KwRudderTiers.Of(piece.Prefab) ?? KwRudderTiers.All[0];
        gear = KwRudderGearFind.Find(new KwGearShip(blueprint.Pieces, piece), tier, fit, out KwRudderLay found);
        if (gear is { Linked: true }) lay = found;
        return gear;
    }
}
