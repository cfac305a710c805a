namespace Broadside;

/// The panel's own rows: the ship's name over its speed and the hull's health.
public static class KwShipPanelLines
{
    private static readonly KwPanelLine Speed = KwShipPanel.Row("speed");
    private static readonly KwPanelLine Hull = KwShipPanel.Row("hull");

    public static void Refresh(KwShipPanelView panel, Ship ship, KwSeaShip sea, WearNTear wear, float speed)
    {
        ZDO zdo = ship.GetComponent<ZNetView>()?.GetZDO();
        panel.Heading = zdo != null ? zdo.GetString(KwShipKeys.NameHash, "Ship") : "Ship";
        // A knot is 1852 m an hour: 1 m/s is 1.944 knots.
        Speed.Set("Speed", $"{speed * 1.944f:0.0} kn", "Speed", "Over the ground, level, eased over the last second.");
        if (wear == null || zdo == null) { Hull.Hide(); return; }
        float health = UnityEngine.Mathf.Clamp01(zdo.GetFloat(ZDOVars.s_health, wear.m_health) / wear.m_health);
        Hull.Set("Hull", $"{health * 100f:0}%", "Hull", "What is left of the hull's health; at none it sinks.");
        Hull.SetBar(health);
    }
}
