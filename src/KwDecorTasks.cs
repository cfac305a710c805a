/*
 * Two IKwDecorTask kinds whose Step returns true once the task has finished. KwRunTask handles one
 * of the layout's edge runs per call, passing it to its action only if its filter accepts it.
 * KwOnceTask does its whole action in one call.
 */
using System;

namespace Broadside;

// Works through the layout's edge runs one per step, on those it takes.
public sealed class KwRunTask : IKwDecorTask
{
    private readonly KwDecorLayout layout;
    private readonly Func<KwEdgeRun, bool> takes;
    private readonly Action<KwEdgeRun> work;
    private int next;

    public KwRunTask( KwDecorLayout layout, Func<KwEdgeRun, bool> takes, Action<KwEdgeRun> work )
    {
        this.layout = layout;
        this.takes = takes;
        this.work = work;
    }

    public bool Step()
    {
        // An empty run list finishes on the first call. Count is read on each call, so runs added
        // before the end is reached are still visited.
        if( next >= layout.Runs.Count )
        {
            return true;
        }

        KwEdgeRun run = layout.Runs[next++];
        if( takes( run ) )
        {
            work( run );
        }

        return next >= layout.Runs.Count;
    }
}

public sealed class KwOnceTask : IKwDecorTask
{
    private readonly Action work;

    public KwOnceTask( Action work )
    {
        this.work = work;
    }

    /// <summary>
    /// Runs its action again on every call, and always reports finished.
    /// </summary>
    public bool Step()
    {
        work();
        return true;
    }
}
