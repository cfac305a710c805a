using UnityEngine;

namespace Broadside;

/// <summary>A crate's place on a cart: the cells it takes and its turn.</summary>
public readonly struct KwCartPlace(int mask, float yaw)
{
    public readonly int Mask = mask;

    public readonly float Yaw = yaw;
}

/// <summary>Works out a crate's place on a cart: which cells, and how it sits.</summary>
public static class KwCartLoad
{
    /// <summary>
    /// Whether the crate fits the cart at all, turned a quarter if it must:
    /// the smallest block of cells that fits it is taken first. Not ready
    /// while the cart has no id or is gone, too big when no block fits, and
    /// full when no block of that size is free.
    /// </summary>
    public static KwCartFit Choose(KwCrate crate, KwCartBed bed, out KwCartPlace place)
    {
        place = default;

        // A cart with no id, or one already recorded as destroyed, takes no crate.
        if (bed.Id == 0 || KwCartBed.Gone(bed.Id)) return KwCartFit.NotReady;

        // Half holds half-extents, so the footprint is the crate's x and z halves.
        var need = new Vector2(crate.Half.x, crate.Half.z);

        // Shapes run smallest first and the first size that fits decides: when no block of that
        // size is free the answer is Full, even if a larger block is.
        foreach (var (across, along, masks) in KwCartShape.Shapes)
        {
            var yaw = bed.Shape.Fit(across, along, need);

            if (yaw < 0) continue;

            return Nearest(crate, bed, masks, yaw, out place) ? KwCartFit.Fits : KwCartFit.Full;
        }

        return KwCartFit.TooBig;
    }

    /// <summary>The free cells nearest where the crate already sits.</summary>
    private static bool Nearest(KwCrate crate, KwCartBed bed, int[] masks, float turn, out KwCartPlace place)
    {
        place = default;

        // Any mask that shares a cell with these is passed over.
        var held = bed.Used(crate.gameObject);
        // The crate's box centre in the cart's space; only x and z are compared below.
        var at = bed.transform.InverseTransformPoint(crate.transform.TransformPoint(crate.BoxCentre));
        var score = float.MaxValue;

        foreach (var mask in masks)
        {
            var middle = bed.Shape.Middle(mask);
            var distance = new Vector2(middle.x - at.x, middle.z - at.z).sqrMagnitude;

            // The strict test leaves a tie with the earlier mask in the list.
            if ((mask & held) != 0 || !(distance < score)) continue;

            (score, place) = (distance, new KwCartPlace(mask, Facing(crate, bed, turn)));
        }

        // Still at MaxValue only when every mask was passed over.
        return score < float.MaxValue;
    }

    /// <summary>Square to the cart, same way round or turned, whichever is nearer the crate's own turn.</summary>
    private static float Facing(KwCrate crate, KwCartBed bed, float turn)
    {
        // The crate's yaw relative to the cart, taken against the block's turn. With turn 0 and a
        // crate at 170° to the cart, relative is 170, so 180 comes back.
        var relative = Mathf.DeltaAngle(Mathf.DeltaAngle(bed.transform.eulerAngles.y, crate.transform.eulerAngles.y), turn);

        if (Mathf.Abs(relative) <= 90f) return turn;

        return turn + 180f;
    }

    /// <summary>The pose for a place, in the cart's local space.</summary>
    public static (Vector3 Position, Quaternion Rotation) Pose(KwCartShape shape, KwCartPlace place, Vector3 boxCentre, Vector3 half)
    {
        var rotation = Quaternion.Euler(0, place.Yaw, 0);
        // The bottom face of the box, so the crate's bottom, not its centre, lands on the floor at
        // the block's middle.
        var centre = new Vector3(boxCentre.x, boxCentre.y - half.y, boxCentre.z);

        // Position is that middle less the rotated offset, putting the rotated bottom centre
        // exactly on it.
        return (shape.Middle(place.Mask) - (rotation * centre), rotation);
    }

    /// <summary>The same place in world space.</summary>
    public static (Vector3 Position, Quaternion Rotation) World(KwCrate crate, KwCartBed bed, KwCartPlace place)
    {
        var (local, turn) = Pose(bed.Shape, place, crate.BoxCentre, crate.Half);

        return (bed.transform.TransformPoint(local), bed.transform.rotation * turn);
    }

    /// <summary>Sets a crate on this cart: where, which way, and the mark that holds it there.</summary>
    public static void Board(KwCrate crate, KwCartBed bed, KwCartPlace place)
    {
        var (position, rotation) = World(crate, bed, place);
        var zdo = crate.View.GetZDO();

        zdo.SetPosition(position);
        zdo.SetRotation(rotation);
        zdo.Set(KwCargoCart.SlotHash, place.Mask);
        zdo.Set(KwCargoCart.YawHash, place.Yaw);
        // The cart id is what marks the crate carted, so the rider added by Agree next reads all
        // three values already set.
        zdo.Set(KwCargoCart.CartHash, bed.Id);

        KwCartRider.Agree(crate.gameObject, zdo);
    }

    /// <summary>
    /// Why a crate will not go onto the cart below it, or null when it will or
    /// there is no cart: full, too big for the whole of it, or not ready yet.
    /// </summary>
    public static string Refusal(KwCrate crate)
    {
        var bed = crate != null ? KwCrateRest.Below(crate).cart : null;

        if (bed == null) return null;

        return Choose(crate, bed, out _) switch
        {
            KwCartFit.Full => KwCartText.Full,
            KwCartFit.TooBig => KwCartText.TooBig,
            KwCartFit.NotReady => KwCartText.NotReady,
            _ => null
        };
    }

    /// <summary>
    /// Where a crate is set down: its place on the cart when it fits, else a
    /// spot beside the cart, else its plain spot.
    /// </summary>
    public static KwCrateTarget Onto(KwCrate crate, KwCartBed bed)
    {
        if (Choose(crate, bed, out var place) == KwCartFit.Fits)
        {
            var (position, rotation) = World(crate, bed, place);

            return new KwCrateTarget(position, rotation, false, null, bed, place);
        }

        // Beside the cart when there is room, else its plain resting spot.
        return KwCartUnload.Spot(crate, bed, crate.transform.position)
            ?? KwCrateRest.Plain(crate, bed.transform);
    }
}
