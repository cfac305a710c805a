using System;
using System.Collections;
using UnityEngine;

namespace Broadside;

/// Runs a ship job as a coroutine on a host that outlives scene loads, so a big
/// blueprint is worked through over several frames.  Each step runs under the
/// guard: any error stops the rest of the job and calls its finish action.
public sealed class KwBpRunner : MonoBehaviour {
    /// The most a single frame gives a job: about a quarter of a 60 FPS frame.
    private const double Budget = 0.004;

    /// <summary>
    /// One host serves every job; it is made on the first Run and kept across scene loads.
    /// </summary>
    private static KwBpRunner instance;

    /// When the current frame's time runs out.
    public static double Until() => Time.realtimeSinceStartupAsDouble + Budget;

    /// True once \p until has passed: stop, and wait for the next frame.
    public static bool Over(double until) => Time.realtimeSinceStartupAsDouble > until;

    /// Runs job step by step; done is called once, when it ends or fails.
    public static void Run(string what, IEnumerator job, Action done) {
        if (instance == null) {
            GameObject host = new GameObject("KwBpRunner");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<KwBpRunner>();
        }
        instance.StartCoroutine(Guarded(what, job, done));
    }

    private static IEnumerator Guarded(string what, IEnumerator job, Action done) {
        // A step that throws or ends returns false, so done still runs exactly once.
        while (Step(what, job)) {
            yield return job.Current;
        }
        done.Invoke();
    }

    private static bool Step(string what, IEnumerator job) {
        try {
            // Any exception past the guard is swallowed here so the coroutine ends instead of
            // dying without done.
            return PatchGuard.Guard.Run(what, job.MoveNext);
        } catch (Exception) {
            return false;
        }
    }

}

/// A budget for one frame of a job: it is spent after a number of steps or when
/// the frame's time runs out.
public sealed class KwBpPace {
    private readonly int most;

    private int count;
    /// <summary>
    /// The first frame's deadline starts when the pace is made, not at the first step.
    /// </summary>
    private double until = KwBpRunner.Until();

    /// A budget that stops the job after most steps or when its frame runs out.
    public KwBpPace(int most) => this.most = most;

    /// Counts one step; true when the job must stop before it.
    public bool Spent() => ++count >= most || KwBpRunner.Over(until);

    /// Stops the count and starts the frame again, between two passes.
    public void Restart() {
        // Both the count and the deadline are reset; resetting only one would end the next pass
        // early or let it overrun.
        count = 0;
        until = KwBpRunner.Until();
    }

}
