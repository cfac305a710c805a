using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Where cut openings meet the rest of a skin: read from its segment,
/// bound to the planking, split by side, scaled with it, and cut out of
/// its girths' pieces.
/// </summary>
public static class KwOpeningSkin
{
    /// <summary>
    /// The skin with the segment's openings added, bound to the planking its
    /// stations make. A segment with no openings, or a skin with fewer than
    /// two stations, leaves the skin as it is.
    /// </summary>
    public static KwDef Cut(KwDef skin, string segment)
    {
        var openings = KwOpeningText.Read(segment);
        // Fewer than two stations cannot make a planking surface, so the openings are not added.
        if (openings.Count == 0 || skin.Stations.Count < 2)
        {
            return skin;
        }
        foreach (var wall in KwOpeningSurfaces.Planking(skin.Stations, openings))
        {
            // Adds to the skin passed in, which changes it and returns the same object.
            skin.Openings.AddRange(wall.Openings);
        }
        return skin;
    }

    /// <summary>
    /// Openings split into those on the port and those on the starboard; a
    /// side with none is null.
    /// </summary>
    public static (List<KwOpening> Port, List<KwOpening> Starboard) Holes(List<KwOpening> openings)
    {
        List<KwOpening> port = null, starboard = null;
        foreach (var o in openings)
        {
            // Any opening not on port is counted as starboard.
            if (o.OnPort)
            {
                (port ??= new List<KwOpening>()).Add(o);
            }
            else
            {
                (starboard ??= new List<KwOpening>()).Add(o);
            }
        }
        return (port, starboard);
    }

    /// <summary>
    /// A segment's openings scaled by <paramref name="s"/> about
    /// <paramref name="along"/> (<see cref="KwOpening.Scaled"/>). Empty words
    /// stay empty.
    /// </summary>
    public static string Scaled(string segment, float along, float s)
        => segment.Length == 0 ? segment : KwOpeningText.Write(KwOpeningText.Read(segment).ConvertAll(o => o.Scaled(along, s)));

    /// <summary>A piece of the girth at one side, cut where that side's holes are open on it.</summary>
    public static List<List<KwGirthPoint>> Apart(KwGirth girth, float side, List<KwGirthPoint> piece) => KwOpeningRing.Apart(piece, girth.HolesOn(side));
}
