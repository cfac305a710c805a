// Stand-in for the Unity engine's Random: plain pseudo-random numbers, written from what the plug-in calls.
using System;

namespace UnityEngine;

public static class Random
{
    static readonly System.Random source = new();

    public static float value => (float)source.NextDouble();

    public static float Range(float min, float max) => min + (max - min) * value;
    public static int Range(int min, int max) => max > min ? source.Next(min, max) : min;

    public static Vector3 onUnitSphere
    {
        get
        {
            float z = Range(-1f, 1f), turn = Range(0f, 2f * MathF.PI), r = MathF.Sqrt(1f - z * z);
            return new Vector3(r * MathF.Cos(turn), r * MathF.Sin(turn), z);
        }
    }
}
