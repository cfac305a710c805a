using UnityEngine;

namespace Broadside;

// Launches a blueprint: spawns the ship prefab offset by the hull's origin, stores the rebased
// blueprint on it and records the launch.

public static class KwShipLaunch
{
    public static GameObject Spawn(KwBlueprint blueprint, Vector3 origin, Quaternion turn)
    {
        // No scene, or no prefab found, means nothing is spawned and null is returned.
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("KW_ship") : null;
        if (prefab == null) return null;
        KwBpHull measured = KwBpHull.Measure(blueprint);
        // The stored blueprint is shifted so the hull's origin becomes zero, matching the spawn
        // offset below.
        KwBlueprint launched = KwShipData.Rebased(blueprint, measured.Origin);
        GameObject ship = Object.Instantiate(prefab, origin + turn * measured.Origin, turn);
        ship.GetComponent<ZNetView>().GetZDO().Set("kw_ship", KwShipData.Pack(launched));
        KwShipKeys.Launched(ship.GetComponent<ZNetView>().GetZDO(), blueprint.Name);
        return ship;
    }
}
