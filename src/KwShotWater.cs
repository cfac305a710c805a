/*
 * Carries a projectile on under water instead of ending it at the surface. Each physics step on
 * the owning peer, it watches for the liquid surface until the shot goes under, then slows the
 * shot with KwWaterFlight's drag, lifts it with buoyancy, and destroys it once it is slow or deep
 * enough.
 */
using UnityEngine;

namespace Broadside;

public sealed class KwShotWater : MonoBehaviour
{
    public bool Under { get; private set; }
    /// <summary>
    /// The fraction of entry energy left, as speed squared over entry speed squared: entering at 40
    /// and now at 20 gives 0.25. It is 1 above water or when the entry speed was 0.01 or less.
    /// </summary>
    public float Share => Under && entered > 0.01f && flight != null
        ? Mathf.Clamp01(flight.m_vel.sqrMagnitude / (entered * entered))
        : 1f;
    private Projectile flight;
    private ZNetView view;
    private Vector3 last;
    private float top;
    private float path;
    private float dragged;
    private float entered;

    private void Awake()
    {
        flight = GetComponent<Projectile>();
        view = GetComponent<ZNetView>();
        last = transform.position;
    }

    private void FixedUpdate()
    {
        if (flight == null || view == null || !view.IsValid() || !view.IsOwner() || flight.m_didHit)
            return;
        Vector3 at = transform.position;
        if (Under)
            Swim(last, at);
        else
            Enter(at);
        last = at;
    }

    private void Enter(Vector3 at)
    {
        float surface = Floating.GetLiquidLevel(at, 1f, LiquidType.All);
        if (at.y >= surface)
            return;
        // The share of this step's movement spent above the surface: from y 2 to y -2 with the
        // surface at 0 gives 0.5, so the splash lands at the midpoint.
        float before = last.y > at.y ? Mathf.Clamp01((last.y - surface) / (last.y - at.y)) : 0f;
        Vector3 mouth = Vector3.Lerp(last, at, before);
        float level = surface;
        float speed = flight.m_vel.magnitude;
        Under = true;
        top = level;
        entered = speed;
        path = 0f;
        dragged = 0f;
        flight.m_hitWaterEffects.Create(mouth, Quaternion.identity, null, 1f, -1, default);
        flight.m_spawnOnHit = null;
        flight.m_hitEffects = new EffectList();
        // Drag starts from the entry point, so the first step is slowed only for the distance
        // actually travelled under water.
        Swim(mouth, at);
    }

    private void Swim(Vector3 from, Vector3 at)
    {
        path += Vector3.Distance(from, at);
        Projectile p = flight;
        // Distance counted so far plus half the distance the current velocity covers in one step,
        // never below what has already been dragged, so Kept only ever applies drag for new
        // distance.
        float along = Mathf.Max(dragged, path + 0.5f * p.m_vel.magnitude * Time.fixedDeltaTime);
        p.m_vel = p.m_vel * KwWaterFlight.Kept(dragged, along)
            + Vector3.up * (p.m_gravity * KwWaterFlight.Buoyancy * Time.fixedDeltaTime);
        dragged = along;
        // Depth is measured from the surface level recorded at entry, not the level where the shot
        // is now.
        if (KwWaterFlight.Done(p.m_vel.magnitude, top - at.y))
            ZNetScene.instance.Destroy(gameObject);
    }
}
