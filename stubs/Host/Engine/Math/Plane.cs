// Stand-in for the Unity engine's Plane: plain math, written from what the plug-in calls.
namespace UnityEngine;

public struct Plane
{
    public Vector3 normal;
    public float distance;

    public Plane(Vector3 inNormal, Vector3 inPoint)
    {
        normal = inNormal.normalized;
        distance = -Vector3.Dot(normal, inPoint);
    }

    public bool Raycast(Ray ray, out float enter)
    {
        float along = Vector3.Dot(ray.direction, normal);
        if (Mathf.Approximately(along, 0f))
        {
            enter = 0f;
            return false;
        }
        enter = -(Vector3.Dot(normal, ray.origin) + distance) / along;
        return enter > 0f;
    }
}
