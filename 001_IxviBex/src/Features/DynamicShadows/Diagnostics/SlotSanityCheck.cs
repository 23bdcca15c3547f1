/*
 * Runs the slot checks and packed-table checks each frame into one shared problem list, counts
 * checked and broken frames, and limits how often it logs. Run clears the list, then lets
 * ShadowSlots.Verify and LightTable.VerifyPacked append to it, passing MaxProblems to both.
 * Whether to warn is then decided from the list alone. The frame counters are reset at the end of
 * every heartbeat window, whether or not the summary is logged.
 */
using System;
using System.Collections.Generic;
using IxviBex.Features.DynamicShadows.Casting;
using IxviBex.Features.DynamicShadows.Scheduling;
using IxviBex.Features.DynamicShadows.Shading;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IxviBex.Features.DynamicShadows.Diagnostics;

/// <summary>
/// Runtime consistency check between the shadow slot assignments and the packed light table.
/// Silent unless something is wrong, apart from an optional periodic heartbeat.
/// </summary>
internal sealed class SlotSanityCheck
{
    private const int MaxProblems = 8;
    /// <summary>
    /// Only the first three problems are quoted in a warning, but the count covers the whole list.
    /// </summary>
    private const int Quoted = 3;
    private const long ProblemLogIntervalMs = 1000;
    private const long HeartbeatIntervalMs = 10000;

    private readonly List<string> _problems = new();
    private int _frames, _brokenFrames;
    private long _lastProblemLogMs;
    private long _lastHeartbeatMs;

    /// <summary>Check this frame's inputs. Problems are logged at most once a second; when
    /// <paramref name="heartbeat"/> is set, a summary of the checks is logged every ten seconds.</summary>
    internal void Run(ShadowLight[] lights,
                      int count,
                      ShadowSlots slots,
                      CubeTextures targets,
                      LightTable table,
                      Vec3d camPos,
                      ILogger logger,
                      bool heartbeat)
    {
        // Cleared first so each frame's warning reflects only that frame's checks.
        _problems.Clear();
        slots.Verify(lights, count, targets, _problems, MaxProblems);
        table.VerifyPacked(slots, targets, camPos, _problems, MaxProblems);

        long now = Environment.TickCount64;
        _frames++;
        if (_problems.Count > 0)
        {
            _brokenFrames++;
            if (now - _lastProblemLogMs >= ProblemLogIntervalMs)
            {
                _lastProblemLogMs = now;
                string some = string.Join("; ", _problems.GetRange(0, Math.Min(Quoted, _problems.Count)));
                // At MaxProblems or more the count prints as "8+"; for example, 5 problems print
                // "5" and 8 print "8+".
                logger.Warning("[IxviBex] DS slot check: {0} problem(s) this frame ({1} lights, {2} packed): {3}",
                    _problems.Count < MaxProblems ? _problems.Count.ToString() : $"{MaxProblems}+",
                    count, table.Count, some);
            }
        }

        // The first call starts the window instead of comparing against zero, so the first summary
        // comes ten seconds after the first check.
        if (_lastHeartbeatMs == 0) _lastHeartbeatMs = now;
        if (now - _lastHeartbeatMs < HeartbeatIntervalMs) return;

        if (heartbeat)
            logger.Notification("[IxviBex] DS slot check: {0} frames checked, {1} with problems; {2} lights, {3} packed.",
                _frames, _brokenFrames, count, table.Count);
        // Reset whether or not the heartbeat was logged, so each summary covers one window only.
        _frames = _brokenFrames = 0;
        _lastHeartbeatMs = now;
    }
}
