using BepInEx.Logging;

namespace Broadside;

/// <summary>The plugin's log, once it is bound to a source; silent before that.</summary>
internal static class Log {
    /// <summary>
    /// Until Bind is called, every call is dropped silently.
    /// </summary>
    static ManualLogSource log;

    public static void Bind(ManualLogSource source) => log = source;

    public static void Info(string message) => log?.LogInfo(message);

    public static void Warn(string message) => log?.LogWarning(message);

    public static void Error(string message) => log?.LogError(message);
}
