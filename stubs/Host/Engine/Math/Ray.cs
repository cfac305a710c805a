// Stand-in for the Unity engine's Ray: plain math, written from what the plug-in calls.
namespace UnityEngine;

public struct Ray
{
    Vector3 way;

    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; way = direction.normalized; }

    public Vector3 origin;
    public Vector3 direction { get => way; set => way = value.normalized; }

    public Vector3 GetPoint(float distance) => origin + way * distance;
}
