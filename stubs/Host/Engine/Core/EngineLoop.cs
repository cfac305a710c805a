// Stand-in for the Unity engine's frame loop and clock: frames are stepped by the start program and the tests.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine;

public static class Time
{
    internal static double now, fixedNow, unscaledNow;
    internal static bool inFixed;
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private static float frameDelta = 0.02f;

    public static float time => (float)(inFixed ? fixedNow : now);
    public static float fixedTime => (float)fixedNow;
    public static float deltaTime => inFixed ? fixedDeltaTime : frameDelta;
    public static float unscaledTime => (float)unscaledNow;
    public static float unscaledDeltaTime => EngineLoop.FrameTime;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; private set; }
    public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;

    internal static void Advance()
    {
        frameCount++;
        // Each step advances game time by the fixed FrameTime times timeScale, where Unity
        // measures the real frame time; unscaled time adds FrameTime alone.
        frameDelta = EngineLoop.FrameTime * timeScale;
        now += frameDelta;
        unscaledNow += EngineLoop.FrameTime;
    }
}

/// Drives frames: Start, FixedUpdate, Update, invokes and coroutines, LateUpdate, as the engine orders them.
public static class EngineLoop
{
    /// Seconds of game time one Step advances (before Time.timeScale).
    public static float FrameTime = 0.02f;

    internal static readonly List<Coroutine> coroutines = new();
    internal static readonly List<Object> doomed = new();
    private static readonly List<(double at, MonoBehaviour owner, string method, float repeat, Action act)> timers = new();

    public static void Run(int frames)
    {
        for (int i = 0; i < frames; i++) Step();
    }

    public static void Step()
    {
        Time.Advance();
        foreach (MonoBehaviour b in Live())
            if (!b.started && b.live) { b.started = true; Object.Send(b, "Start"); }
        // Every fixed step owed runs in this loop, with no cap like Unity's Time.maximumDeltaTime
        // on how much fixed time one frame may catch up.
        while (Time.fixedNow + Time.fixedDeltaTime <= Time.now + 1e-9)
        {
            Time.fixedNow += Time.fixedDeltaTime;
            Time.inFixed = true;
            try
            {
                Send("FixedUpdate");
                Resume(w => w is WaitForFixedUpdate);
            }
            finally { Time.inFixed = false; }
        }
        Send("Update");
        RunTimers();
        Resume(w => w is not WaitForFixedUpdate && w is not WaitForEndOfFrame);
        Send("LateUpdate");
        Resume(w => w is WaitForEndOfFrame);
        while (doomed.Count > 0)
        {
            Object gone = doomed[0];
            doomed.RemoveAt(0);
            Object.DestroyImmediate(gone);
        }
        Input.EndFrame();
    }

    private static IEnumerable<MonoBehaviour> Live() =>
        GameObject.All().Where(g => g.activeInHierarchy).SelectMany(g => g.parts.OfType<MonoBehaviour>()).ToArray();

    private static void Send(string message)
    {
        foreach (MonoBehaviour b in Live())
            if (b.started && b.live && !b.destroyed) Object.Send(b, message);
    }

    private static void Resume(Func<object, bool> due)
    {
        foreach (Coroutine c in coroutines.ToArray())
        {
            if (c.done || !c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
            bool ready = c.wait switch
            {
                WaitForSeconds => Time.time >= c.until,
                Coroutine inner => inner.done,
                _ => true,
            };
            if (due(c.wait) && ready && (c.frame < Time.frameCount || c.wait is WaitForEndOfFrame || c.wait is WaitForFixedUpdate))
                c.Advance();
        }
        coroutines.RemoveAll(c => c.done);
    }

    internal static void Later(double at, Action act) => timers.Add((at, null, null, -1f, act));
    internal static void Later(double at, MonoBehaviour owner, string method, float repeat) => timers.Add((at, owner, method, repeat, null));

    private static void RunTimers()
    {
        foreach (var t in timers.Where(t => t.at <= Time.now + 1e-6).ToArray())
        {
            timers.Remove(t);
            if (t.act != null) { t.act(); continue; }
            if (!t.owner) continue;
            if (t.repeat >= 0f) timers.Add((t.at + Math.Max(t.repeat, 0.0001f), t.owner, t.method, t.repeat, null));
            if (t.owner.isActiveAndEnabled) Object.Send(t.owner, t.method);
        }
    }
}
