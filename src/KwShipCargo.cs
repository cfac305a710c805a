using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Counts what is aboard: the weight carried by the players on the ship and
/// the carts on it. The owner adds it to the ship's mass, up to what the hull
/// can carry, and adds forward drag for the whole load. Players aboard are
/// warned when it is overloaded.
/// </summary>
public sealed class KwShipCargo : MonoBehaviour
{
    public const string LoadKey = "kw_ship_load";
    private const string Call = "KW_ShipLoad";
    private const float ReportEvery = 3f;
    private const float TallyEvery = 2f;
    /// <summary>
    /// Reports older than ten seconds are dropped, so a player who left stops counting.
    /// </summary>
    private const float Fresh = 10f;
    private const float WarnEvery = 30f;
    private static readonly int LoadHash = LoadKey.GetStableHashCode();

    private Ship ship;
    private ZNetView view;
    private KwBpHull hull;
    private readonly Dictionary<long, (float weight, float at)> reports = new();
    private float unladen, most, added, dragged = 1f;
    /// <summary>
    /// warned starts far in the past so the first overload warns at once.
    /// </summary>
    private float nextReport, nextTally, warned = -99f;

    /// <summary>The load last stored by the owner, in kg.</summary>
    public float Load => view != null && view.IsValid() ? view.GetZDO().GetFloat(LoadHash, 0f) : 0f;

    /// <summary>How much the hull is built to carry.</summary>
    public float Most => most;

    /// <summary>More than a kilogram past what the hull can carry.</summary>
    public bool Overloaded => Load > most + 1f;

    /// <summary>
    /// Called once the ship is built, with its hydrostatics and measured hull.
    /// </summary>
    public void Set(Ship game, KwShipHydro hydro, KwBpHull measured)
    {
        (ship, view, hull) = (game, GetComponent<ZNetView>(), measured);
        unladen = game.m_body.mass;
        most = KwShipLoad.Most(hydro.Slices, measured, hydro.Waterline, unladen);
        if (view != null && view.GetZDO() != null)
            view.Register<float>(Call,
                (sender, weight) => reports[sender] = (weight, Time.time));
    }

    private void Update()
    {
        if (ship == null || view == null || !view.IsValid()) return;
        var now = Time.time;
        // Every peer reports, but only the owner tallies and writes the load.
        if (now >= nextReport) { nextReport = now + ReportEvery; Report(); }
        if (now < nextTally || !view.IsOwner()) return;
        nextTally = now + TallyEvery;
        Tally();
    }

    /// <summary>The local player, when aboard, sends their carried weight to the owner.</summary>
    private void Report()
    {
        var player = Player.m_localPlayer;
        if (player == null || !ship.IsPlayerInBoat(player)) return;
        view.InvokeRPC(Call, player.GetInventory().GetTotalWeight());

        if (!Overloaded || Time.time - warned < WarnEvery) return;
        warned = Time.time;
        player.Message(MessageHud.MessageType.Center,
            "The ship is overloaded: it sits as low as it can and crawls");
    }

    /// <summary>Sums the fresh reports and the carts, applies them, and stores the load when it changes.</summary>
    private void Tally()
    {
        var load = Players() + KwShipLoad.Carts(transform, hull);
        Apply(load);
        // The load is stored only when it moves by a kilogram or more, to keep ZDO writes down.
        if (Mathf.Abs(load - Load) >= 1f) view.GetZDO().Set(LoadHash, load);
    }

    private float Players()
    {
        var sum = 0f;
        foreach (var aboard in ship.m_players)
            if (aboard != null && reports.TryGetValue(aboard.GetOwner(), out var kept)
                && Time.time - kept.at < Fresh) sum += kept.weight;
        return sum;
    }

    private void Apply(float load)
    {
        var body = ship.m_body;
        // Mass is added only up to what the hull can carry; the drag below takes the whole load.
        var took = Mathf.Min(load, most);
        // Changes under half a kilogram are skipped so the body is not rescaled every tally.
        if (Mathf.Abs(took - added) >= 0.5f)
        {
            // The inertia is scaled with the mass, so the ship turns the same for its weight.
            var mass = Mathf.Max(1f, body.mass + took - added);
            body.inertiaTensor *= mass / body.mass;
            body.mass = mass;
            added = took;
        }
        var resisted = KwShipLoad.Drag(load, unladen);
        // The old drag factor is divided out first, so damping never compounds across tallies.
        ship.m_dampingForward *= resisted / dragged;
        dragged = resisted;
    }
}
