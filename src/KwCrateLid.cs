/*
 * Eases a crate's lid between its resting rotation and 100 degrees about its local x axis,
 * following whether the crate's container is in use. Start caches the lid and its rest pose, and
 * turns the component off when there is nothing to drive. Update hands Swing to
 * PatchGuard.Guard.Run with the frame's delta time.
 */
using UnityEngine;

namespace Broadside;

// Swings the crate's lid open while its container is in use.
public sealed class KwCrateLid : MonoBehaviour
{
    private const float LidTime = .4f;
    public const string LidName = "lid";
    private static readonly Vector3 Open = new Vector3(-100f, 0f, 0f);
    private ZNetView view;
    private Container box;
    private Transform lid;
    private Quaternion rest;
    private float stage;
    private bool broken;

    private void Start()
    {
        view = GetComponent<ZNetView>();
        box = GetComponent<Container>();
        lid = BundlePrefabs.GameMaterials.Find(transform, LidName);
        rest = lid != null ? lid.localRotation : Quaternion.identity;
        if (view == null || view.GetZDO() == null || lid == null || !KwIcons.CanRender)
        {
            enabled = false; // nothing to check, or nothing to move
        }
    }

    private void Update()
    {
        if (broken)
        {
            return; // already swinging
        }
        broken = true;
        PatchGuard.Guard.Run("Broadside crate lid",
            l => l.Swing(Time.deltaTime), this);
        broken = false;
    }

    private void Swing(float dt)
    {
        if (!view.IsValid())
        {
            return;
        }
        // The owner asks the container directly; every other client reads the in-use flag from the
        // ZDO, where 1 means open.
        bool inUse = view.IsOwner() ? box != null && box.IsInUse()
            : view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        float want = inUse ? 1f : 0f;
        if (Mathf.Approximately(stage, want))
        {
            return;
        }
        // The stage moves 1/0.4 per second, so a full swing takes 0.4 s, and SmoothStep eases it;
        // a stage of 0.5 gives -50 degrees.
        stage = Mathf.MoveTowards(stage, want, dt / LidTime);
        lid.localRotation = rest * Quaternion.Euler(Open * Mathf.SmoothStep(0f, 1f, stage));
    }
}
