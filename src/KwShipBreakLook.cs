using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>
/// What breaking up a ship plays. The vanilla wood_floor piece's destroyed
/// effect is repeated along the hull's deck line. Its visual parts play at
/// every point. Its sounds play only at both ends and the middle.
/// </summary>
public static class KwShipBreakLook
{
    private const string Wood = "wood_floor";
    private const string KarveWreck = "vfx_Destroyed_Karve";
    // One burst per this many metres of hull, two at least and Most at most.
    private const float Every = 3f;
    private const int Most = 8;

    // The effect list without the Karve wreck's own prefab.
    public static EffectList Kept(EffectList effect)
    {
        return new EffectList()
        {
            m_effectPrefabs = effect.m_effectPrefabs.Where(
                e => e.m_prefab == null || e.m_prefab.name != KarveWreck).ToArray()
        };
    }

    public static void Play(Transform ship, KwBpHull hull)
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Wood) : null;
        var wear = prefab != null ? prefab.GetComponent<WearNTear>() : null;

        if (wear == null)
        {
            return;
        }

        var sights = Only(wear.m_destroyedEffect, false);
        var sounds = Only(wear.m_destroyedEffect, true);
        // One burst every 3 m, between 2 and 8; e.g. a 20 m hull gives 7.
        var count = Mathf.Clamp(Mathf.CeilToInt(hull.Length / Every), 2, Most);

        for (var i = 0; i < count; i++)
        {
            var point = ship.TransformPoint(new Vector3(
                0f,
                hull.Keel + hull.DeckTop,
                hull.Aft + hull.Length * (i + 0.5f) / count));

            sights.Create(point, ship.rotation, null, 1f, -1, default);

            // Sounds play at most three times, fewer when the ends and middle coincide.
            if (i == 0 || i == count - 1 || i == count / 2)
            {
                sounds.Create(point, ship.rotation, null, 1f, -1, default);
            }
        }
    }

    // The effect's sound parts, or all of its other parts.
    private static EffectList Only(EffectList effect, bool sounds)
    {
        return new EffectList()
        {
            m_effectPrefabs = effect.m_effectPrefabs.Where(
                e => e.m_prefab != null && e.m_prefab.name.StartsWith("sfx_") == sounds).ToArray()
        };
    }
}
