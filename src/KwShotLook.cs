using System.Linq;
using UnityEngine;

namespace Broadside;

public static class KwShotLook
{
    /// <summary>
    /// A projectile visual with this name is kept as is.
    /// </summary>
    private const string Trail = "trail";

    /// <summary>
    /// Give the shot the visual of a cannon item instead of the projectile's own.
    /// </summary>
    public static void Wear(GameObject shot, string item)
    {
        GameObject cannon = KwItems.Prefab(item);
        Transform model = cannon != null ? cannon.transform.Find("attach") : null;
        if (model == null)
        {
            Log.Warn("Broadside cannons: " + shot.name + " keeps the game's look: there is no " +
                "cannon item " + item + ".");
            return;
        }

        // Collected into a list first, since the components are destroyed while being walked.
        foreach (Component old in
            shot.GetComponentsInChildren<Component>(true).Where(c =>
                c is MeshRenderer || c is SkinnedMeshRenderer || c is MeshFilter).ToList())
        {
            // DestroyImmediate takes the old meshes off at once, before the prefab is copied.
            Object.DestroyImmediate(old);
        }

        GameObject visual = Object.Instantiate(model.gameObject, shot.transform, false);
        visual.name = "kw_look";
        foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
        {
            // The copied model loses its colliders so they cannot take the projectile's hits.
            Object.DestroyImmediate(collider);
        }

        foreach (Transform t in visual.GetComponentsInChildren<Transform>(true))
        {
            // The model takes the shot's layer so it matches the projectile's rendering and
            // physics.
            t.gameObject.layer = shot.layer;
        }

        // The model's front face at the shot's origin.
        BoxCollider body = model.GetComponent<BoxCollider>();
        // Moves the model back by half its box depth past the box centre, so its front face sits
        // at the shot's origin.
        visual.transform.localPosition = new Vector3(0f, 0f,
            body != null ? -(body.center.z + body.size.z / 2f) : 0f);

        // A visual named trail is kept; otherwise the model becomes the projectile's visual.
        Projectile projectile = shot.GetComponent<Projectile>();
        if (projectile.m_visual == null || projectile.m_visual.name != Trail)
        {
            projectile.m_visual = visual;
        }
    }
}
