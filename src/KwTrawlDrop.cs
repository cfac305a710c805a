/*
 * Empties a winch's stored catch as fish. Land pours at the bag point; Spill pours at the winch's
 * foot, but only on the ZDO owner and only when the catch is non-empty. Pour spreads the fish over
 * a disc. With a ship that has an id, each fish is placed in ship-local space, marked dead and
 * handed to KwTrawlDeck along with its fall height and the landing time; otherwise it is spawned
 * loose in the world.
 */
using UnityEngine;

namespace Broadside;

/// <summary>Takes a finished haul off the net.</summary>
public static class KwTrawlDrop
{
    /// <summary>
    /// Shared raycast buffer that holds at most 16 hits; the mask is looked up once, on first use.
    /// </summary>
    static readonly RaycastHit[] hits = new RaycastHit[16];
    static int mask;

    // Where a hauled bag is emptied, and where a leftover catch is spilled.
    static readonly Vector3 Bag = new(KwTrawlShapes.PivotAt.x - KwTrawlShapes.SheaveAt.x, 0f, 0.5f);
    static readonly Vector3 Foot = new(-0.8f, 0f, 0.4f);

    /// <summary>How far apart the dropping fish are spread.</summary>
    const float Spread = 0.45f;
    const float Lift = 0.05f;

    /// <summary>How far down the ray reaches for the deck.</summary>
    const float Reach = 4f;

    /// <summary>Empties the hauled net onto the deck.</summary>
    public static void Land(KwTrawlWinch winch, KwShipRiders ship, ZDO zdo) =>
        Pour(winch, ship, zdo, Bag);

    public static void Spill(KwTrawlWinch winch)
    {
        var zdo = winch.Zdo;
        if (zdo == null || !zdo.IsOwner() || KwTrawlState.Count(zdo) <= 0) return;
        Pour(winch, winch.Ship, zdo, Foot);
    }

    static void Pour(KwTrawlWinch winch, KwShipRiders ship, ZDO zdo, Vector3 kit)
    {
        var names = KwTrawlState.Catch(zdo);
        // The state is emptied before any spawn, so names with no usable prefab are simply lost.
        KwTrawlState.Empty(zdo);

        var now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;

        for (var i = 0; i < names.Count; i++)
        {
            var start = winch.transform.TransformPoint(KwMesh.ToUnity(kit + Ring(i, names.Count)));
            // A ship id of 0 counts as no ship, and the fish drops loose.
            if (ship != null && ship.Id != 0) Aboard(names[i], winch, ship, start, now);
            else Loose(names[i], start);
        }
    }

    /// <summary>Where this one starts falling, kept apart from the rest.</summary>
    static Vector3 Ring(int i, int count)
    {
        // The square root spreads the points evenly over a disc of radius Spread. With 4 fish, i=0
        // gets 0.45·√0.125≈0.16 and i=3 gets 0.45·√0.875≈0.42. Each fish is turned a further
        // 2.39996 rad.
        var radius = Spread * Mathf.Sqrt((i + 0.5f) / Mathf.Max(count, 1));
        var angle = i * 2.39996f;
        return new Vector3(radius * Mathf.Cos(angle), radius * Mathf.Sin(angle), 0f);
    }

    static void Aboard(string name, KwTrawlWinch winch, KwShipRiders ship, Vector3 start, long at)
    {
        var prefab = Fish(name);
        if (prefab == null) return;

        // A random heading, tipped a quarter turn onto its side.
        var landing = Landing(winch, ship, start);
        var turn = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) *
                   Quaternion.Euler(0f, 0f, 90f);
        var (position, rotation) = KwShipRiderPose.World(
            ship.transform.position, ship.transform.rotation, landing.at, turn);
        var made = UnityEngine.Object.Instantiate(prefab, position, rotation);
        // Marked dead even without a ZDO, but deck tracking needs one.
        var zdo = made.GetComponent<ZNetView>()?.GetZDO();
        ItemDrop.OnCreateNew(made, false);
        KwTrawlDead.Mark(made, zdo);
        if (zdo == null) return;

        // Must come before AddComponent: KwTrawlDeck.Awake reads ShipHash and destroys itself when
        // it is 0.
        KwTrawlDeck.Mark(zdo, ship.Id, landing.at, turn, landing.fall, at);
        made.AddComponent<KwTrawlDeck>();
    }

    static void Loose(string name, Vector3 at)
    {
        var prefab = Fish(name);
        if (prefab == null) return;

        var made = UnityEngine.Object.Instantiate(prefab, at,
            Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 90f));
        ItemDrop.OnCreateNew(made, false);
        KwTrawlDead.Mark(made, made.GetComponent<ZNetView>()?.GetZDO());
    }

    static GameObject Fish(string name)
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
            Log.Warn("Broadside: the trawl caught a " + name + ", which the game does not have; left out.");
        return prefab != null && prefab.GetComponent<ItemDrop>() != null ? prefab : null;
    }

    /// <summary>Where one lands, and how far it has to fall to reach it.</summary>
    static (Vector3 at, float fall) Landing(KwTrawlWinch winch, KwShipRiders ship, Vector3 start)
    {
        var local = KwShipRiderPose.Local(
            ship.transform.position, ship.transform.rotation, start, Quaternion.identity).Item1;

        var deck = Deck(winch, ship, local);
        // Fall is the start's height above the deck, never negative, and the fish rests 0.05 above
        // the deck.
        var fall = Mathf.Max(0f, local.y - deck);
        local.y = deck + Lift;
        return (local, fall);
    }

    static float Deck(KwTrawlWinch winch, KwShipRiders ship, Vector3 local)
    {
        var (at, rotation) = ship.Pose;

        var body = ship.GetComponent<Rigidbody>();
        if (mask == 0) mask = LayerMask.GetMask("Default", "piece", "vehicle");
        // Casts along the ship's stored pose, downward in the ship's own frame, for up to 4 m.
        // Only hits on the ship's own body count, excluding the winch's own colliders, and the
        // nearest one is kept. For example, local.y 2 with a hit at 1.5 gives a deck at 0.5, a
        // fall of 1.5 and a landing at 0.55.
        var n = Physics.RaycastNonAlloc(at + rotation * local, rotation * Vector3.down,
            hits, Reach, mask, QueryTriggerInteraction.Ignore);
        var wood = float.MaxValue;

        for (var i = 0; i < n; i++)
        {
            var c = hits[i].collider;
            if (c == null || c.attachedRigidbody != body) continue;
            if (c.transform.IsChildOf(winch.transform)) continue;
            if (hits[i].distance < wood) wood = hits[i].distance;
        }

        // With no deck hit, the winch's own ship-local height stands in for the deck.
        return wood < float.MaxValue
            ? local.y - wood
            : KwShipRiderPose.Local(ship.transform.position, ship.transform.rotation,
                winch.transform.position, Quaternion.identity).Item1.y;
    }
}
