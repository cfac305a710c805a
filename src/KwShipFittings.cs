/*
 * Fits the moving and dressed parts onto a built ship, then sizes its onboard trigger and float
 * collider from the hull. Steps yields after each blueprint piece and after the later stages, so a
 * caller can spread the work over frames; Add drains it all at once. Fit hands each piece to
 * KwShipDress and then to at most one builder chosen by prefab. A hatch counter is threaded
 * through so each hatch gets the next number.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public static class KwShipFittings
{
    // How far the onboard trigger reaches above the hull's own depth.
    public const float Aloft = 25f;

    public static bool Moves(string prefab)
    {
        return KwRudder.Is(prefab) || prefab.StartsWith("KW_hatch_")
            || KwAnchor.Is(prefab) || KwWheel.Is(prefab)
            || prefab == "KW_gen_sail" || prefab == "KW_gen_bowsprit"
            || KwCaps.Is(prefab);
    }

    public static void Add(Transform ship, KwBlueprint blueprint,
        KwBpHull hull)
    {
        // All the steps at once.
        foreach (bool _ in Steps(ship, blueprint, hull))
        {
        }
    }

    // The same, worked one piece at a time, for a caller that spreads the
    // fitting over several frames.
    public static IEnumerable<bool> Steps(Transform ship,
        KwBlueprint blueprint, KwBpHull hull)
    {
        // Fittings go under the ship's ship/fittings child; Find gives null if that child is
        // absent.
        Transform holder = ship.Find("ship/fittings");
        Ship game = ship.GetComponent<Ship>();

        int numbered = 0;

        // Pushes pending transform changes into physics before fitting, so physics queries made
        // while fitting see current positions.
        Physics.SyncTransforms();
        foreach (KwBpPiece piece in blueprint.Pieces)
        {
            // The returned hatch count is fed back in, so hatches are numbered 0, 1, 2 in
            // blueprint order.
            numbered = Fit(ship, holder, blueprint, piece, numbered);
            yield return true;
        }
        KwShipBody.Step("Broadside ship openings", () =>
            KwShipOpenings.Add(ship, holder, blueprint, hull));
        // The helm has to come after the piece loop, because it reads the rudder object that Fit
        // may have set; that object is null when no rudder was fitted or the ship is not drawn.
        yield return true;
        // The helm, with the rudder's blade if one was fitted.
        KwShipBody.Step("Broadside ship helm", () =>
            KwShipHelm.Place(ship, hull, game.m_rudderObject));
        KwShipBody.Step("Broadside ship ladder", () =>
            KwShipLadder.Place(ship, blueprint, hull));
        yield return true;
        KwShipBody.Step("Broadside ship rig damage", () =>
            KwRigDamage.Add(ship, blueprint));
        // Sizing runs in the same final stage as the rig damage, with no yield after it.
        Size(ship, hull);
    }

    private static int Fit(Transform ship, Transform holder,
        KwBlueprint blueprint, KwBpPiece piece, int numbered)
    {
        Ship game = ship.GetComponent<Ship>();
        // Dress runs for every piece, before and apart from the choice below.
        KwShipDress.Fit(ship, holder, piece);
        // A headless host has no meshes to merge or copy.
        if (KwRudder.Is(piece.Prefab) && KwShipBody.Drawn)
        {
            KwShipBody.Step("Broadside ship rudder", () =>
                game.m_rudderObject = Rudder(ship, holder, blueprint, piece));
        }
        else if (piece.Prefab == "KW_gen_sail" && KwShipBody.Drawn)
        {
            KwShipBody.Step("Broadside ship sail", () =>
                Sail(holder, piece));
        }
        else if (piece.Prefab == "KW_gen_bowsprit" && KwShipBody.Drawn)
        {
            KwShipBody.Step("Broadside ship jibs", () =>
                KwShipJibs.Add(holder, blueprint, piece));
        }
        else if (piece.Prefab == "KW_gen_ladder")
        {
            // The ladder look is built even when the ship is not drawn, unlike the rudder, sail,
            // jibs and wheel.
            KwShipBody.Step("Broadside ship ladder below", () =>
                Climb(holder, piece));
        }
        else if (KwWheel.Is(piece.Prefab) && KwShipBody.Drawn)
        {
            KwShipBody.Step("Broadside ship wheel", () =>
                KwShipWheel.Add(holder, piece));
        }
        else if (piece.Prefab.StartsWith("KW_hatch_"))
        {
            // numbered++ passes the current number and then raises it, so the first hatch gets 0.
            Hatch(ship, holder, piece, numbered++);
        }
        return numbered;
    }

    // Each hatch cover is copied in under its own number, made into a
    // working hatch on the ship's network view, and its colliders given
    // the hover forwarding.
    private static void Hatch(Transform ship, Transform holder,
        KwBpPiece piece, int index)
    {
        ZNetView view = ship.GetComponent<ZNetView>();
        KwShipBody.Step("Broadside ship hatch", () =>
        {
            // The copy is named by its number, for example hatch0 and hatch1, so each has its own
            // name under the holder.
            Transform cover = KwShipParts.Copy(
                holder, piece, "hatch" + index);
            // Every hatch shares the ship's single network view and is told apart on it by its
            // index.
            KwShipHatch.Make(cover, piece.Prefab, view, index);
            KwHoverForward.OnColliders(cover);
        });
    }

    private static void Climb(Transform holder, KwBpPiece piece)
    {
        KwSeaLadderLook.Make(holder, piece);
    }

    // The rudder is copied in and refitted to the ship; its blade, if it
    // has one, is what the game turns.
    private static GameObject Rudder(Transform ship, Transform holder,
        KwBlueprint blueprint, KwBpPiece piece)
    {
        Transform part = KwShipParts.Copy(holder, piece, "rudder");
        KwRudderFit fit = KwShipParts.Fit(blueprint, piece);
        KwShipGear.Refit(ship, part, blueprint, piece, fit);
        // Only a child named blade becomes the game's rudder object; without one, the game gets
        // null.
        Transform blade = part.Find("blade");
        return blade != null ? blade.gameObject : null;
    }

    // A sail is a new object at the piece's place, dressed from the
    // piece's saved data and holding that data.
    internal static void Sail(Transform holder, KwBpPiece piece)
    {
        GameObject live = new GameObject("sail");
        // The new object takes the holder's layer, so it sits on the same layer as the other
        // fittings.
        live.layer = holder.gameObject.layer;
        Transform part = live.transform;
        part.SetParent(holder, false);
        // Position and rotation are set in the holder's space, since SetParent with false kept
        // local values.
        part.SetLocalPositionAndRotation(piece.Position, piece.Rotation);
        string saved = KwShipParts.Saved(piece);
        KwBoomSwing.Dress(part, saved);
        live.AddComponent<KwShipSail>().Saved = saved;
    }

    private static void Size(Transform ship, KwBpHull hull)
    {
        // The onboard trigger covers the hull, a metre more each way,
        // and reaches Aloft above it.
        Transform trigger = ship.Find("OnboardTrigger");
        if (trigger != null)
        {
            // Example: a depth of 3 gives a height of 29, centred at 13.5, so the box reaches from
            // 1 below the ship's origin to 28 above it.
            float height = hull.Depth + 1f + Aloft;
            trigger.localPosition = new Vector3(0f,
                height / 2f - 1f, 0f);
            trigger.localScale = new Vector3(hull.Beam + 1f, height,
                hull.Length + 1f);
        }
        // The float collider is sized to the hull's beam and length.
        Transform collision = ship.Find("FloatCollider");
        BoxCollider box = collision != null
            ? collision.GetComponent<BoxCollider>() : null;
        if (box == null)
        {
            return;
        }
        // The float box is centred on the ship's origin.
        collision.localPosition = Vector3.zero;
        // The float box is kept smaller than the hull: a 10 by 40 hull gets 8.5 by 32, one metre
        // tall.
        box.size = new Vector3(hull.Beam * 0.85f, 1f, hull.Length * 0.8f);
    }
}
