using System;
using PatchGuard;

namespace MannedWeapons
{
    /// <summary>
    /// Runs a block of our code under the integration guard, so a throw is reported instead of unwinding into the
    /// caller.
    /// </summary>
    internal static class Safe
    {
        public static void Run<T>(string context, Action<T> action, T only)
        {
            try
            {
                action(only);
            }
            catch (Exception error)
            {
                // The exception is reported with the context and swallowed, and whatever the
                // action did before throwing stays done.
                Guard.Report(error, context);
            }
        }

        public static void Run<T1, T2>(string context, Action<T1, T2> action, T1 first, T2 second)
        {
            try
            {
                action(first, second);
            }
            catch (Exception error)
            {
                Guard.Report(error, context);
            }
        }

        public static void Run<T1, T2, T3>(string context, Action<T1, T2, T3> action, T1 first, T2 second, T3 third)
        {
            try
            {
                action(first, second, third);
            }
            catch (Exception error)
            {
                Guard.Report(error, context);
            }
        }
    }
}
