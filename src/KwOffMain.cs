using System;
using System.Threading.Tasks;

namespace Broadside;

/// Work run off the main thread, one job at a time.
public static class KwOffMain
{
    private static Task running;

    /// Whether no job is running, so another may start.
    public static bool Free => running == null || running.IsCompleted;

    public static KwOffMainJob<T> Start<T>(Func<T> work)
    {
        var job = new KwOffMainJob<T>();
        running = Task.Run(() =>
        {
            try { job.Result = work(); }
            catch (Exception e) { job.Error = e; }
            job.Done = true;
        });
        return job;
    }
}
