using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside;

/// <summary>
/// The blueprint a generated ship carries in its ZDO, and the build that
/// turns the prefab into that ship: colliders, tuning, fittings, sailing,
/// its look, damage and the sea. Where the hull is drawn, the build is
/// staged over frames.
/// </summary>
public sealed class KwShipBody : MonoBehaviour
{
    public const string Key = "kw_ship";
    // A headless peer has no graphics device and never draws the ship.
    public static readonly bool Drawn = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

    public KwBpHull Hull { get; private set; }
    public KwBlueprint Blueprint { get; private set; }
    public bool Built { get; private set; }

    private void Start()
    {
        gameObject.AddComponent<KwShipNudge>();

        // Staged over frames only where the hull is drawn; a headless peer
        // builds it at once.
        if (Drawn)
        {
            StartCoroutine(Staged());
            return;
        }

        PatchGuard.Guard.Run("Broadside ship", () =>
        {
            // Running the steps to the end builds the whole ship within this frame.
            foreach (var _ in Steps())
            {
            }
        });
    }

    private System.Collections.IEnumerator Staged()
    {
        var steps = Steps().GetEnumerator();
        var until = KwBpRunner.Until();

        while (Next(steps))
        {
            // Steps run until the frame's time budget is spent, then the rest waits for the next
            // frame.
            if (KwBpRunner.Over(until))
            {
                yield return null;
                until = KwBpRunner.Until();
            }
        }
    }

    private static bool Next(IEnumerator<bool> steps)
    {
        try
        {
            return PatchGuard.Guard.Run("Broadside ship", steps.MoveNext);
        }
        catch (Exception)
        {
            // A failing step ends the staged build, so later steps and Built are never reached.
            return false;
        }
    }

    /// <summary>
    /// Runs one construction step. A failure is contained, so the ship
    /// builds without that feature.
    /// </summary>
    public static void Step(string what, Action action)
    {
        try
        {
            PatchGuard.Guard.Run(what, action);
        }
        catch (Exception)
        {
        }
    }

    private IEnumerable<bool> Steps()
    {
        var zdo = GetComponent<ZNetView>()?.GetZDO();
        var blueprint = zdo != null ? KwShipData.Unpack(zdo.GetString(Key, "")) : null;

        if (blueprint == null)
        {
            // A ZNetView without a ship blueprint builds nothing and never sets Built.
            yield break;
        }

        // Measured once here, so every step below shares it.
        var hull = Hull = KwBpHull.Measure(blueprint);
        Blueprint = blueprint;

        // Centre of mass and inertia tensor stay as set, not recomputed from
        // the colliders.
        Manual(GetComponent<Rigidbody>());

        Step("Broadside ship colliders", () =>
            KwShipColliders.Add(transform.Find("ship/colliders"), blueprint));
        Step("Broadside ship tuning", () =>
            KwShipTuning.Apply(transform, blueprint, hull));
        Step("Broadside ship target", () =>
            KwShipTarget.Add(transform, hull));

        // Each yield of true marks a point where a staged build may pause for the next frame.
        yield return true;

        foreach (var step in KwShipFittings.Steps(transform, blueprint, hull))
        {
            yield return step;
        }

        Step("Broadside ship sailing", () =>
            KwShipSailing.Add(transform, blueprint, hull));

        yield return true;

        foreach (var step in Drawn ? Draw(blueprint) : new bool[0])
        {
            yield return step;
        }

        Step("Broadside ship damage", () =>
            KwShipDamage.Add(transform, blueprint, hull));

        yield return true;

        foreach (var step in KwSeaShip.Steps(this, blueprint, hull))
        {
            yield return step;
        }

        // Set only after every step has run, including a failed one that was contained.
        Built = true;
    }

    /// <summary>
    /// Turns off the automatic centre of mass and inertia tensor on the body.
    /// </summary>
    private static void Manual(Rigidbody body)
    {
        if (body == null)
        {
            return;
        }

        body.automaticCenterOfMass = false;
        body.automaticInertiaTensor = false;
    }

    // Every step between the blueprint and the renderer. A headless peer
    // never runs it.
    private IEnumerable<bool> Draw(KwBlueprint blueprint)
    {
        Step("Broadside ship look", () =>
            KwShipLook.Add(transform.Find("ship/visual"), blueprint));

        yield return true;

        Step("Broadside ship shadow", () =>
            KwShipShadow.Add(transform, blueprint));
        Step("Broadside ship materials", () =>
            KwShipMaterials.Apply(transform));
        Step("Broadside ship water mask", () =>
            KwShipWaterMask.Add(transform, KwHullSlices.Rings(blueprint, Hull), GetComponent<KwShipHydro>().Waterline));

        yield return true;
    }
}
