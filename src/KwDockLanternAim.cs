using UnityEngine;

namespace Broadside;

/// <summary>
/// Where a dock lantern would hang under the player's aim: beside a dock, or at the edge of a floor over the
/// water, with the reason it may not be built there, if any.
/// </summary>
public static class KwDockLanternAim
{
    /// <summary>
    /// The hint shown where the aim meets neither a dock's nor a floor's edge.
    /// </summary>
    public const string Hint = "A dock lantern stands beside a dock: aim at a dock's side (the lantern pole stands anywhere)";
    /// <summary>
    /// The least distance between two lanterns.
    /// </summary>
    public const float Apart = 1f;
    /// <summary>
    /// The least distance between a lantern's edge and a dock ladder.
    /// </summary>
    public const float LadderApart = 0.6f;
    /// <summary>
    /// What the aim may reach, from the eye.
    /// </summary>
    private const float Reach = 50f;
    /// <summary>
    /// How far a point's height may sit off a deck's top and still be read as that deck.
    /// </summary>
    private const float Level = 0.3f;
    private const float Over = 0.5f;

    /// <summary>
    /// The site under the player's aim, with its refusal (if any) written in.
    /// </summary>
    /// <param name="flash">Whether denying the build says so out loud (placement) or stays quiet (the hover).</param>
    public static KwDockLanternSite Of(Player player, bool flash)
    {
        var site = Site(player);
        // The refusal from finding the site comes first, then the game's rules, then a lantern or
        // ladder nearby, and the post last. Post also sets the site's length, so it only runs on a
        // site nothing else refused.
        site.Why ??= Rules(player, site, flash) ?? Taken(site) ?? KwDockLanternEdge.Post(site);
        return site;
    }

    private static KwDockLanternSite Site(Player player)
    {
        var cam = GameCamera.instance.transform;
        // The ray starts at the camera. Reach from the player's eye is judged separately in Rules.
        if (!Physics.Raycast(cam.position, cam.forward, out var hit, Reach, player.m_placeRayMask, QueryTriggerInteraction.Ignore)) {
            return KwDockLanternSite.Refused(Hint);
        }
        var piece = hit.collider.GetComponentInParent<Piece>();
        // An existing lantern is refused here before its collider could be read as a floor.
        if (piece != null && piece.GetComponent<KwDockLanternPiece>() != null) {
            return KwDockLanternSite.Refused("A dock lantern stands here already (the hammer takes it down)");
        }
        var pier = piece != null ? piece.GetComponent<KwPier>() : null;
        if (pier != null) {
            return KwDockLanternEdge.Dock(pier, hit.point);
        }
        // Any other piece is tried as a floor. Null means no edge there, so the hint is given.
        KwDockLanternSite floor = piece != null ? KwDockLanternEdge.Floor(piece, hit) : null;
        return floor ?? KwDockLanternSite.Refused(Hint);
    }

    /// <summary>
    /// The site at a point a script already holds: a dock's side when the point lies on a deck, else a floor's
    /// edge under it. Null when there is none or it is refused.
    /// </summary>
    public static KwDockLanternSite At(Vector3 point)
    {
        KwDockLanternSite site = null;
        // When several nearby decks match, the last one found wins.
        foreach (var deck in KwPierDeck.Near(point, 0.05f)) {
            var pier = deck.Piece.GetComponent<KwPier>();
            // Within Level of the deck's top: a top at 2.0 accepts heights from 1.7 to 2.3.
            if (pier != null && Mathf.Abs(point.y - deck.Top) <= Level) {
                site = KwDockLanternEdge.Dock(pier, point);
            }
        }
        // The ray starts 0.5 above the point and runs 0.8, so it finds piece tops from 0.5 above
        // the point to 0.3 below it.
        if (site == null && Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out var hit, 0.8f, Pieces, QueryTriggerInteraction.Ignore)) {
            var piece = hit.collider.GetComponentInParent<Piece>();
            site = piece != null && piece.GetComponent<KwPier>() == null ? KwDockLanternEdge.Floor(piece, hit) : null;
        }
        if (site != null && site.Why == null) {
            // There is no player here, so reach, no-build zones and wards are not checked.
            site.Why = Taken(site) ?? KwDockLanternEdge.Post(site);
        }
        return site != null && site.Why == null ? site : null;
    }

    /// <summary>The game's own building rules: reach, no-build zones and warded areas.</summary>
    private static string Rules(Player player, KwDockLanternSite site, bool flash)
    {
        var selected = player.GetSelectedPiece();
        // The selected piece's extra placement distance is added to the player's reach.
        if (Vector3.Distance(player.m_eye.position, site.Edge) > player.m_maxPlaceDistance + (selected != null ? selected.m_extraPlacementDistance : 0)) {
            return "Too far away";
        }
        if (Location.IsInsideNoBuildLocation(site.Origin)) {
            return "$msg_nobuildzone";
        }
        if (!PrivateArea.CheckAccess(site.Origin, 0f, flash, false)) {
            return "$msg_privatezone";
        }
        return null;
    }

    /// <summary>
    /// Another lantern or a dock ladder already holds this point.
    /// </summary>
    private static string Taken(KwDockLanternSite site)
    {
        foreach (var lamp in KwDockLanternPiece.Loaded) {
            // Squared distances avoid a square root. Lanterns are measured from the site's origin,
            // ladders from its edge.
            if (lamp != null && (lamp.transform.position - site.Origin).sqrMagnitude < Apart * Apart) {
                return "Another dock lantern stands there";
            }
        }
        foreach (var ladder in KwPierLadder.Loaded) {
            if (ladder != null && (ladder.transform.position - site.Edge).sqrMagnitude < LadderApart * LadderApart) {
                return "A dock ladder hangs there";
            }
        }
        return null;
    }

    private static readonly int Pieces = LayerMask.GetMask("piece");
}
