namespace Broadside;

/// Where the water would stand on a ship held on a dock: its draught over its keel.
public static class KwWaterlineLevel
{
    public static KwWaterline OnDock(KwBlueprint ship)
    {
        KwBpHull hull = KwBpHull.Measure(ship);
        return new KwWaterline(hull.Keel + KwShipTuning.Draught(hull));
    }
}
