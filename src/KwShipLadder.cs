using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>The ship's ladder, built to the way the planking flares: raised only where the hull is there.</summary>
///
/// <remarks>
///     The climb is found by <see cref="KwShipLadderFind" />; this places the
///     ladder and its target point along it, sizes the collider the
///     <c>Player</c> starts climbing from to its length, and, where the ship
///     body is drawn, gives it a mesh of its own length and the rungs and
///     posts that hold it off the planks.
/// </remarks>
public static class KwShipLadder
{
    /// <summary>
    ///     How far each post stands either side of the ladder's middle.
    /// </summary>
    private const float Rail = 0.22f;

    /// <summary>
    ///     The half thickness of a post or a rung.
    /// </summary>
    private const float Beam = 0.045f;

    /// <summary>The most room between two rungs below the top one.</summary>
    private const float Every = 1.3f;

    /// <summary>Build the whole ladder from where the hull throws it — the climb, the rungs, the hull's own reach, and the foot.</summary>
    ///
    /// <param name="ship">The voyage ship the ladder is a child of.</param>
    /// <param name="blueprint">The decoded blueprint.</param>
    /// <param name="hull">The hull prefab entry being launched, sheer and depth and the mast's place.</param>
    public static void Place(Transform ship, KwBlueprint blueprint, KwBpHull hull)
    {
        Transform ladder = ship.Find("interactive/ladder");
        Transform target = ship.Find("interactive/ladder_TargetPoint");
        // A ship without a ladder gets nothing; the target point is optional.
        if (ladder == null)
        {
            return;
        }
        KwShipLadderPlan plan = KwShipLadderFind.For(blueprint, hull);
        Transform fittings = ship.Find("ship/fittings");
        // Plan points are in the fittings frame where that exists, and in the ship frame
        // otherwise.
        Transform frame = fittings != null ? fittings : ship;
        ladder.SetPositionAndRotation(frame.TransformPoint(plan.TopAt), frame.rotation *
            Quaternion.LookRotation(plan.Outboard, Vector3.up));
        ladder.localScale = Vector3.one;
        Ladder used = ladder.GetComponent<Ladder>();
        if (used != null)
        {
            // The reach covers the whole climb plus 1.5 m; for example Top 2.5 and Foot 0.3 give
            // 3.7.
            used.m_useDistance = plan.Top - plan.Foot + 1.5f;
        }
        if (target != null)
        {
            target.SetPositionAndRotation(frame.TransformPoint(plan.TargetAt), frame.rotation *
                Quaternion.LookRotation(-plan.Outboard, Vector3.up));
        }
        Box(ladder, plan.Top - plan.Foot);
        // The collider is always sized, but the mesh and supports are built only where the ship
        // body is drawn.
        if (!KwShipBody.Drawn)
        {
            return;
        }
        Dress(ladder, KwLadder.Mesh(plan.Top - plan.Foot));
        Supports(ladder, plan);
    }

    /// <summary>
    ///     The rungs to draw, top to bottom — the top one just under the top of the climb, and the
    ///     rest spread over whatever is left of the climb above the water.
    /// </summary>
    ///
    /// <param name="plan">The climb, its top and bottom.</param>
    /// <returns>Those heights.</returns>
    private static List<float> Heights(KwShipLadderPlan plan)
    {
        float top = plan.Top - 0.2f;
        // The lowest rung stays at least 15 cm above the water, even if the climb runs deeper.
        float last = Mathf.Max(plan.Foot, plan.Water + 0.15f);
        List<float> stops = [top];
        // The rest are spaced no more than Every apart; for example 2.9 m of drop gives
        // ceil(2.9/1.3) = 3 gaps. A drop of 0.3 m or less gets the top rung alone.
        int between = top - last > 0.3f ? Mathf.Max(1, Mathf.CeilToInt((top - last) / Every)) : 0;
        for (int k = 1; k <= between; k++)
        {
            stops.Add(Mathf.Lerp(top, last, (float)k / between));
        }
        return stops;
    }

    /// <summary>
    ///     The rungs, sized to reach across to wherever the hull meets the line, holding the straight
    ///     face off the planks they are bolted to, and the fixtures at the top that tie the ladder
    ///     to the rim.
    /// </summary>
    ///
    /// <param name="ladder">The voyage ship's ladder object.</param>
    /// <param name="plan">The climb, its top and bottom heights, and the posts' out-of-plane distances.</param>
    private static void Supports(Transform ladder, KwShipLadderPlan plan)
    {
        MeshBuilder builder = new MeshBuilder(Vector3.zero);
        foreach (float height in Heights(plan))
        {
            float band = plan.HullAt(height);
            // Heights where the hull is not there get no post, so nothing is left hanging in the
            // air.
            if (band <= 0f)
            {
                continue;
            }
            // Each post reaches from the ladder to the planking plus 4 cm, so it sinks slightly
            // into the hull rather than leaving a gap.
            float forward = plan.Out - band + 0.04f;
            float foot = height - plan.Top;
            foreach (float rail in new[] { -Rail, Rail })
            {
                Solid.Box(builder, new Vector3(-forward, rail - Beam, foot - Beam),
                    new Vector3(0.1f, rail + Beam, foot + Beam));
            }
        }
        float fixture = plan.Out - plan.HullAt(plan.Top) + 0.14f;
        foreach (float rail in new[] { -Rail, Rail })
        {
            Solid.Box(builder, new Vector3(-fixture, rail - 0.03f, 0.04f), new Vector3(0.1f, rail + 0.03f, 0.1f));
            Solid.Box(builder, new Vector3(-fixture, rail - 0.03f, -0.18f),
                new Vector3(-fixture + 0.06f, rail + 0.03f, 0.1f));
        }
        // This is replaced on a rerun, so a second launch does not stack two sets of supports.
        Transform previous = ladder.Find("supports");
        if (previous != null)
        {
            Object.Destroy(previous.gameObject);
        }
        GameObject supports = new GameObject("supports")
        {
            layer = ladder.gameObject.layer
        };
        supports.transform.SetParent(ladder, false);
        supports.AddComponent<MeshFilter>().sharedMesh = builder.ToMesh("kw_ladder_supports");
        supports.AddComponent<MeshRenderer>().sharedMaterial = ladder.GetComponent<MeshRenderer>()?.sharedMaterial;
    }

    /// <summary>
    ///     Hand the built mesh to the pooled ladder and reuse the pooled standalone ladder's wood.
    /// </summary>
    ///
    /// <param name="ladder">The voyage ship's ladder object.</param>
    /// <param name="mesh">The built mesh, held to the ladder's own size.</param>
    private static void Dress(Transform ladder, Mesh mesh)
    {
        MeshFilter filter = ladder.GetComponent<MeshFilter>();
        if (filter != null)
        {
            filter.sharedMesh = mesh;
        }
        MeshRenderer renderer = ladder.GetComponent<MeshRenderer>();
        Material mat = ZNetScene.instance?.GetPrefab(KwGenerate.LadderPrefab)
            ?.GetComponentInChildren<MeshRenderer>()?.sharedMaterial;
        if (renderer != null && mat != null)
        {
            renderer.sharedMaterial = mat;
        }
    }

    /// <summary>
    ///     Put the climb's own extent back on the ladder's collider, so the <c>Player</c> only starts
    ///     climbing where the hull gave it the room.
    /// </summary>
    ///
    /// <param name="ladder">The voyage ship's ladder object.</param>
    /// <param name="length">The climb's vertical extent.</param>
    private static void Box(Transform ladder, float length)
    {
        BoxCollider box = ladder.GetComponent<BoxCollider>();
        if (box == null)
        {
            return;
        }
        // The box hangs down from the ladder origin, 5 cm above it and length+0.1 tall; for
        // example length 2 gives a centre of -0.95 and a height of 2.1.
        box.center = new Vector3(0f, (0.1f - length) / 2f, 0.065f);
        box.size = new Vector3(0.6f, length + 0.1f, 0.17f);
    }
}
