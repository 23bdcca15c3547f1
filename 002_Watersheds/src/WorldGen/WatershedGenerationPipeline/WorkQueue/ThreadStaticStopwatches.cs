/*
 * A small pool of stopwatches per worker thread, so the coordinator's hot paths can time their
 * steps without allocating: each slot is one reusable stopwatch, restarted on every request.
 */
using System.Diagnostics;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

public static class ThreadStaticStopwatches
{
    public const int SlotCount = 8;

    [System.ThreadStatic]
    private static Stopwatch[]? slots;

    /// <summary>Returns this thread's stopwatch for the slot (0 to 7), reset and running.</summary>
    public static Stopwatch GetStarted(int slot)
    {
        slots ??= new Stopwatch[SlotCount];
        Stopwatch stopwatch = slots[slot] ??= new Stopwatch();
        stopwatch.Restart();
        return stopwatch;
    }
}
