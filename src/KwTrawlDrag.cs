using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>Speed a trawl net costs the ship that is towing it.</summary>
public sealed class KwTrawlDrag : MonoBehaviour
{
    /// <summary>
    /// Each net fully in the water adds 0.4 to the drag factor. Speed lost per physics step is
    /// capped at 1 m/s.
    /// </summary>
    const float PerNet = 0.4f;
    const float Signal = 0.25f;
    const float DragCap = 1f;

    Ship ship;
    KwShipHydro hydro;

    public static void Add(KwShipRiders on, KwTrawlWinch winch)
    {
        var drag = on.TryGetComponent(out KwTrawlDrag found) ? found : on.gameObject.AddComponent<KwTrawlDrag>();
        // A winch is never listed twice.
        if (!drag.winches.Contains(winch)) drag.winches.Add(winch);
    }

    public static void Remove(KwShipRiders on, KwTrawlWinch winch)
    {
        // An emptied list leaves the component in place; FixedUpdate then returns at once.
        if (on != null && on.TryGetComponent(out KwTrawlDrag drag)) drag.winches.Remove(winch);
    }

    /// <summary>Drag factor for the given amount of net in the water.</summary>
    public static float Extra(float nets) => PerNet * Mathf.Max(0f, nets);

    readonly List<KwTrawlWinch> winches = new();

    void Awake()
    {
        ship = GetComponent<Ship>();
        hydro = GetComponent<KwShipHydro>();
    }

    void FixedUpdate()
    {
        // Only the ship's owner applies drag, and only while afloat.
        if (winches.Count == 0 || ship == null || ship.m_body == null || ship.m_nview == null ||
            !ship.m_nview.IsOwner() || hydro == null || !hydro.Afloat) return;

        var nets = 0f;
        foreach (var winch in winches)
            nets += winch != null ? winch.InWater : 0f;
        if (nets <= 0f) return;

        var body = ship.m_body;
        var forward = ship.transform.forward;
        var along = Vector3.Dot(body.linearVelocity, forward);
        // The squared speed keeps its sign, so the drag always works against the motion.
        var drained = along * along * Mathf.Sign(along) *
                      KwShipTrim.Of(ship).ForwardDrag(ship) * Signal * Extra(nets);
        body.linearVelocity -= forward * Mathf.Clamp(drained, -DragCap, DragCap);
    }
}
