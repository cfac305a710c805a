using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
///     The meshes a piece is to have, built once per request and kept for a short while so that
///     the piece's redraw can take them instead of building them again.
/// </summary>
public static class KwSeaOpeningPrepared
{
    private static readonly Dictionary<string, (List<(Material, Mesh)>, float)> made = [];
    /// <summary>
    /// Seconds a kept entry lasts without being asked for.
    /// </summary>
    private const float Kept = 10;
    /// <summary>
    /// Past this many entries, those not asked for in the last 0.75 seconds are also dropped.
    /// </summary>
    private const int Most = 4;

    /// <summary>
    ///     A piece's meshes under this ship, built if they are not kept yet, and marked as just
    ///     asked for.
    /// </summary>
    public static List<(Material, Mesh)> For(KwSeaShip ship, int index, KwBpPiece piece)
    {
        Sweep();
        string key = Key(ship, index, piece);
        // A miss builds the meshes now; a hit keeps the ones already built, and either way the
        // time is renewed.
        if (!made.TryGetValue(key, out (List<(Material, Mesh)>, float) done))
            done = (KwSeaOpeningLooks.Meshes(ship, piece, KwSeaOpeningLooks.Decks(ship)), Time.time);
        made[key] = (done.Item1, Time.time);
        return done.Item1;
    }

    /// <summary>The meshes kept for this piece, taken out of the cache, or null when none are kept or some are gone.</summary>
    public static List<(Material, Mesh)> Take(KwSeaShip ship, int index, KwBpPiece piece)
    {
        string key = Key(ship, index, piece);
        if (!made.TryGetValue(key, out (List<(Material, Mesh)>, float) kept))
            return null;
        // Taken out even when some are gone, so a broken entry is never returned twice.
        made.Remove(key);
        bool whole = kept.Item1.TrueForAll(m => m.Item2 != null && m.Item1 != null);
        return whole ? kept.Item1 : null;
    }

    /// <summary>A request answered by meshes that are already kept: still wanted, so still kept.</summary>
    public static void Touch(KwSeaShip ship, int index, KwBpPiece piece)
    {
        string key = Key(ship, index, piece);
        if (made.TryGetValue(key, out (List<(Material, Mesh)>, float) kept))
            made[key] = (kept.Item1, Time.time);
    }

    /// <summary>The ship, the piece's index, its tier and its saved value.</summary>
    private static string Key(KwSeaShip ship, int index, KwBpPiece piece)
    {
        // The saved value is in the key, so any change to the openings gives a new entry, not a
        // stale one.
        return ship.GetInstanceID() + "/" + index + "/" + KwBiomeTiers.Of(piece.Data).Id + "/" + KwShipParts.Saved(piece);
    }

    /// <summary>Sweeps out what was not asked for in a while, and older ones once there are too many.</summary>
    public static void Sweep()
    {
        List<string> gone = [];
        foreach (KeyValuePair<string, (List<(Material, Mesh)>, float)> one in made)
            if (Time.time - one.Value.Item2 > Kept || made.Count - gone.Count > Most && one.Value.Item2 < Time.time - 0.75f)
                gone.Add(one.Key);
        foreach (string key in gone)
        {
            // Meshes are destroyed as they leave; a list already handed out by Take is no longer
            // here and so is not destroyed.
            made[key].Item1.ForEach(m => Object.Destroy(m.Item2));
            made.Remove(key);
        }
    }
}
