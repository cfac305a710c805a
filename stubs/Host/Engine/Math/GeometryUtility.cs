// Stand-in for the Unity engine's GeometryUtility: plain math, written from what the plug-in calls.
namespace UnityEngine;

public static class GeometryUtility
{
}
