/*
 * Collects per-window counters for main-stream validation from any thread and logs them once
 * thrash has been reported. Callers set a log sink, flag thrash with MarkThrashDetected, feed
 * counters during validation, and call LogWindowSnapshot periodically to report and zero them.
 * Counters accumulate before thrash is flagged, so the first snapshot covers everything counted
 * until then.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

/// <summary>
/// Falsifiable "are we looping" instrumentation, compiled in DEBUG (release has no overhead). Once thrash has
/// been detected, each window emits one snapshot: ValidateMainStream runs, reentrant skips, restarts, and the
/// deepest cascade. High ran/cascade counts indicate spinning in a wide or deep conflict cascade; counts near
/// zero indicate the lane is blocked elsewhere.
/// </summary>
internal static class StreamValidationDiagnostics
{
    private static Action<string>? _log;
    /// <summary>
    /// Zero means thrash has not been detected; any other value is the UTC ticks of the first
    /// detection.
    /// </summary>
    private static long _thrashTicks;
    private static long _validateEnters;
    private static long _reentrantSkips;
    private static long _restarts;
    private static int _deepestCascade;
    private static int _detailLogsThisWindow;

    // Caps the detail logs emitted between two window snapshots.
    private const int MaxDetailLogsPerWindow = 20;

    private static bool Active => Volatile.Read(ref _thrashTicks) != 0;

    [Conditional("DEBUG")]
    public static void SetLog(Action<string>? log) => _log = log;

    [Conditional("DEBUG")]
    public static void MarkThrashDetected()
    {
        // Writes the ticks only while the field is still zero, so the first detection wins and
        // nothing here clears it.
        Interlocked.CompareExchange(ref _thrashTicks, DateTime.UtcNow.Ticks, 0);
    }

    [Conditional("DEBUG")]
    public static void RecordValidateEnter(int cascadeDepth)
    {
        Interlocked.Increment(ref _validateEnters);

        int observed;

        // Raises _deepestCascade to cascadeDepth only when it is larger, and rereads if another
        // thread changed the value in between. Example: this thread reads 3, another thread writes
        // 7 first, and on the retry depth 5 returns without writing.
        do
        {
            observed = Volatile.Read(ref _deepestCascade);

            if (cascadeDepth <= observed)
            {
                return;
            }
        } while (
            Interlocked.CompareExchange(ref _deepestCascade, cascadeDepth, observed) != observed
        );
    }

    [Conditional("DEBUG")]
    public static void RecordReentrantSkip() => Interlocked.Increment(ref _reentrantSkips);

    [Conditional("DEBUG")]
    public static void RecordRestart() => Interlocked.Increment(ref _restarts);

    [Conditional("DEBUG")]
    public static void LogDetail(string message)
    {
        if (!Active)
        {
            return;
        }

        // The counter is incremented before the check, so calls past 20 in a window are dropped
        // until LogWindowSnapshot zeroes it.
        if (Interlocked.Increment(ref _detailLogsThisWindow) > MaxDetailLogsPerWindow)
        {
            return;
        }

        _log?.Invoke(message);
    }

    [Conditional("DEBUG")]
    public static void LogWindowSnapshot()
    {
        if (!Active)
        {
            return;
        }

        // Each counter is read and zeroed atomically, but not all four together, so an increment
        // landing between two exchanges counts toward the next window.
        long enters = Interlocked.Exchange(ref _validateEnters, 0);
        long skips = Interlocked.Exchange(ref _reentrantSkips, 0);
        long restarts = Interlocked.Exchange(ref _restarts, 0);
        int maxCascade = Interlocked.Exchange(ref _deepestCascade, 0);
        Interlocked.Exchange(ref _detailLogsThisWindow, 0);

        _log?.Invoke(
            $"[STREAM-VAL] window: ValidateMainStream ran={enters}, reentrantSkips={skips}, restarts={restarts}, "
            + $"deepestCascade={maxCascade} (high ran/cascade = spinning in a wide/deep conflict cascade; ~0 = blocked elsewhere)"
        );
    }
}
