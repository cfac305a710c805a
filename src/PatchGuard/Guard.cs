using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace PatchGuard;

/// <summary>
/// Runs the plug-in's code from inside the game's frames: a throw is reported under its label and
/// swallowed, and a function gives its type's default instead.
/// </summary>
public static class Guard
{
    static ManualLogSource log;

    /// <summary>Takes the plug-in's log for every later report.</summary>
    public static void Install(Harmony harmony, ManualLogSource source, Assembly assembly) => log = source;

    public static void Report(Exception error, string label) =>
        (log ??= Logger.CreateLogSource("PatchGuard")).LogError(label + " failed: " + error);

    public static void Run(string label, Action action)
    {
        try { action(); }
        catch (Exception e) { Report(e, label); }
    }

    public static void Run<T>(string label, Action<T> action, T a)
    {
        try { action(a); }
        catch (Exception e) { Report(e, label); }
    }

    public static void Run<T1, T2>(string label, Action<T1, T2> action, T1 a, T2 b)
    {
        try { action(a, b); }
        catch (Exception e) { Report(e, label); }
    }

    public static R Run<R>(string label, Func<R> func)
    {
        try { return func(); }
        catch (Exception e) { Report(e, label); return default; }
    }

    public static R Run<T, R>(string label, Func<T, R> func, T a)
    {
        try { return func(a); }
        catch (Exception e) { Report(e, label); return default; }
    }

    public static R Run<T1, T2, R>(string label, Func<T1, T2, R> func, T1 a, T2 b)
    {
        try { return func(a, b); }
        catch (Exception e) { Report(e, label); return default; }
    }
}
