using System;

namespace Broadside;

/// One job's outcome: read Result or Error once Done.
public sealed class KwOffMainJob<T>
{
    private volatile bool done;
    public bool Done { get => done; internal set => done = value; }
    public T Result { get; internal set; }
    public Exception Error { get; internal set; }
}
