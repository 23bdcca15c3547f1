/*
 * Wraps a ManualResetEventSlim that threads block on until it is signalled, together with a target
 * work unit that can only rise and a reference count that starts at one for the creator. Holders
 * take extra references with TryAddRef, which refuses once the count has reached zero, and give
 * them up with DecrementRef, which reports when the last one is gone so that caller can call
 * Dispose. Signal, Reset and Wait catch ObjectDisposedException, so calls made after disposal do
 * nothing, with Wait returning false.
 */
using System;
using System.Threading;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue.WorkCoordinator
{
    /// <summary>
    /// Signal a thread can wait on until a chunk reaches a target work unit. Uses reference
    /// counting so the caller disposes the underlying ManualResetEventSlim only when all waiters
    /// and coordinators are done with it.
    /// </summary>
    internal class ChunkCompletionWaiter : IDisposable
    {
        // Accessed through Volatile.Read and Interlocked.CompareExchange.
        private int _targetWorkUnit;
        private readonly ManualResetEventSlim _completionSignal;
        private int _refCount;


        public ChunkCompletionWaiter(int targetWorkUnit)
        {
            _targetWorkUnit = targetWorkUnit;
            _completionSignal = new ManualResetEventSlim(false);
            // The creator holds this first reference, and its own DecrementRef balances it.
            _refCount = 1; // Starts with 1 reference (the creator)
        }

        /// <summary>
        /// Returns the currently tracked work unit target.
        /// </summary>
        public int TargetWorkUnit => Volatile.Read(ref _targetWorkUnit);

        /// <summary>
        /// Raises the tracked target. Lowering or no-op calls leave the target unchanged.
        /// </summary>
        public void UpdateTarget(int newTarget)
        {
            int current;
            do
            {
                // Raise-only compare-exchange loop: with the target at 3, UpdateTarget(5) stores
                // 5, a later UpdateTarget(4) returns at once, and a racing writer forces a reread.
                current = Volatile.Read(ref _targetWorkUnit);
                if (newTarget <= current)
                {
                    return;
                }
            }
            while (Interlocked.CompareExchange(ref _targetWorkUnit, newTarget, current) != current);
        }

        /// <summary>
        /// Attempts to increment the reference count. Returns false if the waiter is already being disposed.
        /// </summary>
        public bool TryAddRef()
        {
            int current;
            do
            {
                current = Volatile.Read(ref _refCount);
                // Zero is final: once DecrementRef has reached zero, no new reference can be
                // taken, so a disposed event is not handed out again.
                if (current == 0)
                {
                    return false; // Already being disposed
                }
            } while (Interlocked.CompareExchange(ref _refCount, current + 1, current) != current);
            return true;
        }

        /// <summary>
        /// Decrements the reference count and returns true if the waiter should be disposed.
        /// </summary>
        public bool DecrementRef()
        {
            // True for exactly the one caller whose decrement reaches zero. Dispose itself does
            // not check the count, so only that caller should dispose.
            return Interlocked.Decrement(ref _refCount) == 0;
        }

        /// <summary>
        /// Signals that the target work unit has been completed.
        /// </summary>
        public void Signal()
        {
            try
            {
                _completionSignal.Set();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed; nothing to signal.
            }
        }

        /// <summary>
        /// Resets the signal for reuse.
        /// </summary>
        public void Reset()
        {
            try
            {
                _completionSignal.Reset();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed; nothing to reset.
            }
        }

        /// <summary>
        /// Blocks until the signal is set or timeout expires.
        /// </summary>
        public bool Wait(int timeoutMs = -1)
        {
            try
            {
                // A timeout of -1 waits without limit; false means the timeout elapsed.
                return _completionSignal.Wait(timeoutMs);
            }
            catch (ObjectDisposedException)
            {
                // After disposal Wait returns false, the same result as a timeout.
                return false;
            }
        }

        /// <summary>
        /// Checks if the signal is already set, without blocking.
        /// </summary>
        public bool IsSet => _completionSignal.IsSet;

        /// <summary>
        /// Disposes the underlying ManualResetEventSlim.
        /// </summary>
        public void Dispose()
        {
            // Does not look at the reference count.
            _completionSignal?.Dispose();
        }
    }




}
