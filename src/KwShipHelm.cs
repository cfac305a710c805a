using UnityEngine;

namespace Broadside;

// Puts the helm seat of a boat where its hull sets it, unless a wheel or a tiller takes the helm.
public static class KwShipHelm
{
    public static void Place(Transform ship, KwBpHull hull, GameObject? blade)
    {
        Transform? control = ship.Find("interactive/controlls");
        ShipControlls? controls = control != null ? control.GetComponent<ShipControlls>() : null;
        if (controls == null || controls.m_attachPoint == null) return;

        bool wheel = KwShipWheel.TakesHelm(ship, controls, control, blade);
        // The prefab's own post answers only when no wheel stands in its place.
        foreach (Collider post in control!.GetComponents<Collider>()) post.enabled = !wheel;

        // A wheel, or a tiller stood on the blade, takes the helm where it stands.
        if (wheel || (blade != null && KwShipTiller.Stand(ship, controls, control, blade.transform))) return;

        // The seat sits 0.4 above the deck top and half a metre in from the stern end.
        Vector3 helm = new(0f, hull.DeckTop + 0.4f, -hull.Length / 2f + 0.5f);
        // The control sits a further 0.4 up and 0.3 astern of the seat.
        control.localPosition = helm + new Vector3(0f, 0.4f, -0.3f);

        controls.m_attachPoint.position = ship.TransformPoint(helm);
        controls.m_attachPoint.rotation = ship.rotation;
        controls.m_attachAnimation = "attach_sitship";
        controls.m_detachOffset = new Vector3(0f, 0.5f, -0.6f);
        KwHelmsman.OnShip(controls, null);
    }
}
