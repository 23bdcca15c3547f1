/*
 * Numbers the watershed pipeline's work units as one gapless sequence: Massive first when enabled,
 * then Large, then Small, each scale being a run of stage blocks sized from the shared iteration
 * counts. Rebuild reads those counts from WatershedsConfigAccess, builds a ScaleWorkUnitLayout per
 * scale by advancing a single cursor, and copies block bases into the named static properties.
 * Lookups then go both ways: from a work unit to its scale, block, stage or iteration, and from a
 * generation stage to its first and last work unit. Every answer reflects the most recent Rebuild,
 * so numbers only line up with the layout that was current when they were produced.
 */
using System;

using Watersheds.Config;

// Work-unit layout per chunk scale. Defines the canonical work unit numbering that all systems depend on.
namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

/// <summary>
/// Builds and serves the per-scale work-unit layout used by the watershed generation pipeline.
/// Massive, Large and Small each get a contiguous range of work units, cut in that order from the shared
/// iteration counts; the Massive range is empty when Massive streams are off.
/// </summary>
/// <remarks>
/// <para>
/// Work unit numbers shift if the iteration counts or the enabled scales change, so the values a save was
/// created under are locked in for that save. <see cref="WorkUnitConfigLock"/> holds them, and
/// <see cref="WorkUnitConfigLockIn"/> calls Rebuild once they are applied.
/// </para>
/// <para>
/// Other code reads the accessor properties, the scale predicates, the layout lookups, the iteration-base
/// helpers and the stage conversion below instead of re scanning the counts.
/// </para>
/// </remarks>
public static class WorkUnitDefinitions
{
    /// <summary>
    /// All cross scale metadata in one readable bundle, indexed by scale. Replaced by every <see cref="Rebuild"/>.
    /// </summary>
    private static ScaleWorkUnitLayout[] layoutsByScale;

    /// <summary>The stage blocks the Large and Small scales run, in order.</summary>
    private static readonly StageKind[] FullPipeline =
    {
        StageKind.SlopeSample,
        StageKind.DrainPressure,
        StageKind.WaterFlow,
        StageKind.Pathing,
        StageKind.Validation,
        StageKind.FinalPrep,
    };

    /// <summary>The stage blocks the Massive scale runs, in order. It has no Drain Pressure and no Water Flow.</summary>
    private static readonly StageKind[] MassivePipeline =
    {
        StageKind.SlopeSample,
        StageKind.Pathing,
        StageKind.Validation,
        StageKind.FinalPrep,
    };

    #region Work unit shape, shared across scales
    /// <summary>How many Water Flow steps each enabled scale runs.</summary>
    public static int FlowIterations { get; private set; }

    /// <summary>How many pathing steps each enabled scale runs.</summary>
    public static int PathingIterations { get; private set; }

    /// <summary>How many Validation restarts each enabled scale runs.</summary>
    public static int ValidationRestarts { get; private set; }

    /// <summary>How many Validation restarts the Massive scale runs.</summary>
    public static int MassiveValidationRestarts { get; private set; }

    /// <summary>The chunk radius searched when a stream is stuck and needs to look for a drain.</summary>
    public static int DrainSearchRadius { get; private set; }

    /// <summary>The chunk radius the Final Preparation stage takes flow conditioning over.</summary>
    public static int FinalPrepRadius { get; private set; }

    /// <summary>How many chunks apart two streams must be before Validation stops considering one an obstacle to the other.</summary>
    public static int ValidationDependencyRadius { get; private set; }
    #endregion

    #region Work unit accessors
    // Massive scale

    /// <summary>
    /// Legacy name for the Massive Slope Sample work unit, kept for the display names and diagnostics that
    /// still read it. It is -1 when Massive streams are off.
    /// </summary>
    public static int MASSIVE_SLOPE_SAMPLE { get; private set; }

    /// <summary>Base for Massive pathing work units. -1 when Massive streams are off.</summary>
    public static int MASSIVE_MAIN_STREAM_PATH_BASE { get; private set; }

    /// <summary>Base for Massive validation work units. -1 when Massive streams are off.</summary>
    public static int MASSIVE_MAIN_STREAM_VALIDATION_BASE { get; private set; }

    /// <summary>Final preparation work unit. -1 when Massive streams are off.</summary>
    public static int MASSIVE_FINAL_PREPARATION { get; private set; }

    // Large scale

    /// <summary>Legacy name for the Large Slope Sample work unit.</summary>
    public static int LARGE_SLOPE_SAMPLE { get; private set; }

    /// <summary>Legacy name for the Large Drain Pressure work unit.</summary>
    public static int LARGE_DRAIN_PRESSURE { get; private set; }

    /// <summary>Base for Large water flow work units.</summary>
    public static int LARGE_WATER_FLOW_BASE { get; private set; }

    /// <summary>Base for Large pathing work units.</summary>
    public static int LARGE_MAIN_STREAM_PATH_BASE { get; private set; }

    /// <summary>Base for Large validation work units.</summary>
    public static int LARGE_MAIN_STREAM_VALIDATION_BASE { get; private set; }

    /// <summary>Legacy name for the Large Final Preparation work unit.</summary>
    public static int LARGE_FINAL_PREPARATION { get; private set; }

    // Small scale

    /// <summary>Legacy name for the Small Slope Sample work unit.</summary>
    public static int SMALL_SLOPE_SAMPLE { get; private set; }

    /// <summary>Legacy name for the Small Drain Pressure work unit.</summary>
    public static int SMALL_DRAIN_PRESSURE { get; private set; }

    /// <summary>Base for Small water flow work units.</summary>
    public static int SMALL_WATER_FLOW_BASE { get; private set; }

    /// <summary>Base for Small pathing work units.</summary>
    public static int SMALL_MAIN_STREAM_PATH_BASE { get; private set; }

    /// <summary>Base for Small validation work units.</summary>
    public static int SMALL_MAIN_STREAM_VALIDATION_BASE { get; private set; }

    /// <summary>Legacy name for the Small Final Preparation work unit.</summary>
    public static int SMALL_FINAL_PREPARATION { get; private set; }

    /// <summary>Total number of work units. Valid work units are 0 to TOTAL_WORK_UNITS_COUNT - 1.</summary>
    public static int TOTAL_WORK_UNITS_COUNT { get; private set; }
    #endregion

    #region Per scale layout

    /// <summary>
    /// Builds the layout the first time the type is used, from whatever config values are current
    /// then, so the properties are filled before anything reads them; the lock-in replaces this
    /// layout later.
    /// </summary>
    static WorkUnitDefinitions()
    {
        Rebuild();
    }

    /// <summary>
    /// Recomputes the layout from the iteration counts and the enabled scales. Runs when the type is first
    /// used and again whenever a save's values are locked in.
    /// </summary>
    public static void Rebuild()
    {
        // The counts are set before any layout is built because BuildLayout sizes the Water Flow,
        // Pathing and Validation blocks from these properties through CountFor.
        FlowIterations = WatershedsConfigAccess.FLOW_STAGE_ITERATIONS_PER_CHUNK;
        PathingIterations = WatershedsConfigAccess.MAX_STREAM_LENGTH;
        ValidationRestarts = WatershedsConfigAccess.STREAM_CONFLICT_CHAIN_DEPTH;
        // Massive keeps its own restart count; it currently reads the same config value.
        MassiveValidationRestarts = WatershedsConfigAccess.STREAM_CONFLICT_CHAIN_DEPTH;
        DrainSearchRadius = WatershedsConfigAccess.PRESSURE_TOWARDS_DRAIN_RADIUS_IN_CHUNKS;
        FinalPrepRadius = WatershedsConfigAccess.STREAM_TERRAIN_INFLUENCE_RADIUS;
        // Example: a maximum stream length of 4 and a buffer of 2 give a radius of 2 * 4 + 2 = 10
        // chunks.
        ValidationDependencyRadius = (2 * WatershedsConfigAccess.MAX_STREAM_LENGTH)
            + WatershedsConfigAccess.STREAM_GENERATION_BUFFER_BETWEEN_STREAMS;

        // One cursor threads through all three BuildLayout calls, so each scale starts exactly
        // where the previous one ended and the numbering has no gaps.
        int nextWorkUnit = 0;

        // A fresh array is made on every call, and indexing by the cast of ChunkScale means its
        // three values must convert to 0, 1 and 2; the call order below, not the enum order, puts
        // Massive before Large before Small.
        layoutsByScale = new ScaleWorkUnitLayout[3];
        // Example with 3 flow iterations, 4 pathing steps, 2 restarts and Massive on: Massive
        // takes 0 for Slope Sample, 1-4 for Pathing, 5-6 for Validation and 7 for Final Prep.
        // Large then takes 8, 9, 10-12, 13-16, 17-18 and 19, and Small takes 20 through 31, for a
        // total of 32. With Massive off, Large starts at 0 and the total is 24.
        layoutsByScale[(int)ChunkScale.Massive] = BuildLayout(ChunkScale.Massive, ref nextWorkUnit, MassiveEnabled);
        layoutsByScale[(int)ChunkScale.Large] = BuildLayout(ChunkScale.Large, ref nextWorkUnit, enabled: true);
        layoutsByScale[(int)ChunkScale.Small] = BuildLayout(ChunkScale.Small, ref nextWorkUnit, enabled: true);

        // The cursor ends one past the last assigned unit, which equals the number of units
        // assigned.
        TOTAL_WORK_UNITS_COUNT = nextWorkUnit;

        // The legacy work unit members, kept so the display names and diagnostics still read them. They are
        // -1 for a scale that is off; a disabled scale gets no work units.
        ScaleWorkUnitLayout massive = layoutsByScale[(int)ChunkScale.Massive];
        // A disabled Massive layout has no blocks, so BlockFor returns null and the ?? turns that
        // into -1.
        MASSIVE_SLOPE_SAMPLE = massive.BlockFor(StageKind.SlopeSample)?.Base ?? -1;
        MASSIVE_MAIN_STREAM_PATH_BASE = massive.BlockFor(StageKind.Pathing)?.Base ?? -1;
        MASSIVE_MAIN_STREAM_VALIDATION_BASE = massive.BlockFor(StageKind.Validation)?.Base ?? -1;
        MASSIVE_FINAL_PREPARATION = massive.BlockFor(StageKind.FinalPrep)?.Base ?? -1;

        ScaleWorkUnitLayout large = layoutsByScale[(int)ChunkScale.Large];
        // Large and Small are always built enabled with the full pipeline, so every kind is
        // present and the null-forgiving Value always has a block to read.
        LARGE_SLOPE_SAMPLE = large.BlockFor(StageKind.SlopeSample)!.Value.Base;
        LARGE_DRAIN_PRESSURE = large.BlockFor(StageKind.DrainPressure)!.Value.Base;
        LARGE_WATER_FLOW_BASE = large.BlockFor(StageKind.WaterFlow)!.Value.Base;
        LARGE_MAIN_STREAM_PATH_BASE = large.BlockFor(StageKind.Pathing)!.Value.Base;
        LARGE_MAIN_STREAM_VALIDATION_BASE = large.BlockFor(StageKind.Validation)!.Value.Base;
        LARGE_FINAL_PREPARATION = large.BlockFor(StageKind.FinalPrep)!.Value.Base;

        ScaleWorkUnitLayout small = layoutsByScale[(int)ChunkScale.Small];
        SMALL_SLOPE_SAMPLE = small.BlockFor(StageKind.SlopeSample)!.Value.Base;
        SMALL_DRAIN_PRESSURE = small.BlockFor(StageKind.DrainPressure)!.Value.Base;
        SMALL_WATER_FLOW_BASE = small.BlockFor(StageKind.WaterFlow)!.Value.Base;
        SMALL_MAIN_STREAM_PATH_BASE = small.BlockFor(StageKind.Pathing)!.Value.Base;
        SMALL_MAIN_STREAM_VALIDATION_BASE = small.BlockFor(StageKind.Validation)!.Value.Base;
        SMALL_FINAL_PREPARATION = small.BlockFor(StageKind.FinalPrep)!.Value.Base;
    }

    /// <summary>Whether the Massive scale is enabled by world config.</summary>
    private static bool MassiveEnabled => WatershedsConfigAccess.MASSIVE_STREAMS_ENABLED;

    /// <summary>
    /// Massive gets the shorter pipeline, so its blocks skip Drain Pressure and Water Flow, and any
    /// lookup of those kinds on Massive finds nothing.
    /// </summary>
    private static StageKind[] PipelineFor(ChunkScale scale)
    {
        return scale == ChunkScale.Massive ? MassivePipeline : FullPipeline;
    }

    /// <summary>
    /// Slope Sample, Drain Pressure and Final Prep fall to the default and take one work unit each.
    /// A count of zero gives a block that spans no units and shares its Base with the next block.
    /// </summary>
    private static int CountFor(StageKind kind, ChunkScale scale)
    {
        return kind switch
        {
            StageKind.WaterFlow => FlowIterations,
            StageKind.Pathing => PathingIterations,
            StageKind.Validation => scale == ChunkScale.Massive ? MassiveValidationRestarts : ValidationRestarts,
            _ => 1,
        };
    }

    /// <summary>
    /// Assigns consecutive blocks starting at the cursor, advancing the cursor by each block's
    /// count, and returns the scale's inclusive First and Last.
    /// </summary>
    private static ScaleWorkUnitLayout BuildLayout(ChunkScale scale, ref int cursor, bool enabled)
    {
        if (!enabled)
        {
            // A disabled scale consumes no numbers: its range sits at the cursor with Last one
            // below First, and the cursor is left where it was.
            return ScaleWorkUnitLayout.Empty(scale, cursor);
        }

        StageKind[] pipeline = PipelineFor(scale);
        var blocks = new StageBlock[pipeline.Length];
        int first = cursor;

        for (int i = 0; i < pipeline.Length; i++)
        {
            int count = CountFor(pipeline[i], scale);
            blocks[i] = new StageBlock(pipeline[i], cursor, count);
            cursor += count;
        }

        // The last unit is cursor - 1 because the cursor already points past the final block.
        return new ScaleWorkUnitLayout(scale, blocks, first, cursor - 1);
    }

    /// <summary>The layout for one scale, for code that wants to iterate a scale's work unit structure.</summary>
    public static ScaleWorkUnitLayout Layout(ChunkScale scale) => layoutsByScale[(int)scale];

    /// <summary>
    /// The first work unit of a scale, which is its Slope Sample. For a scale that is off this is where its
    /// empty range sits.
    /// </summary>
    public static int SlopeSampleWorkUnit(ChunkScale scale)
    {
        // For Massive while it is off, First is the cursor value at the start, 0, which is the
        // same number as Large's Slope Sample.
        return Layout(scale).First;
    }

    /// <summary>Whether a work unit is the Slope Sample work unit of any scale.</summary>
    public static bool IsSlopeSampleWorkUnit(int workUnit)
    {
        // An owning scale is required first, so a disabled Massive's First, which equals Large's
        // Slope Sample, is never matched as Massive's; the same number still reports true through
        // Large.
        return TryGetScaleForWorkUnit(workUnit, out ChunkScale scale)
            && workUnit == Layout(scale).First;
    }

    /// <summary>
    /// Finds which scale a work unit belongs to. Throws if it belongs to none.
    /// </summary>
    public static ChunkScale GetScaleForWorkUnit(int workUnit)
    {
        if (TryGetScaleForWorkUnit(workUnit, out ChunkScale scale))
        {
            return scale;
        }

        // Negative numbers and numbers at or above TOTAL_WORK_UNITS_COUNT land here, since the
        // scale ranges together cover exactly 0 to the total minus one.
        throw new ArgumentOutOfRangeException(nameof(workUnit),
            $"Work unit {workUnit} is not owned by any scale. Total work units: {TOTAL_WORK_UNITS_COUNT}");
    }

    /// <summary>
    /// Linear scan over three disjoint ranges, so the scan order does not change the answer, and
    /// empty layouts never match. On failure the out value is set to Massive, but callers go by the
    /// false result.
    /// </summary>
    private static bool TryGetScaleForWorkUnit(int workUnit, out ChunkScale scale)
    {
        for (int i = 0; i < layoutsByScale.Length; i++)
        {
            if (layoutsByScale[i].Contains(workUnit))
            {
                scale = layoutsByScale[i].Scale;
                return true;
            }
        }

        scale = ChunkScale.Massive;
        return false;
    }
    #endregion

    #region Iteration base helpers, giving the base for a given iteration

    /// <summary>
    /// Maps a zero-based flow iteration to its work unit: in the Rebuild example, Large's flow base
    /// is 10, so iteration 2 gives 12 and iteration 3 throws.
    /// </summary>
    public static int GetLargeFlowWorkUnit(int iteration)
    {
        ValidateIteration(iteration, FlowIterations, "Large flow");

        return LARGE_WATER_FLOW_BASE + iteration;
    }

    public static int GetSmallFlowWorkUnit(int iteration)
    {
        ValidateIteration(iteration, FlowIterations, "Small flow");

        return SMALL_WATER_FLOW_BASE + iteration;
    }

    public static int GetLargePathingWorkUnit(int iteration)
    {
        ValidateIteration(iteration, PathingIterations, "Large pathing");

        return LARGE_MAIN_STREAM_PATH_BASE + iteration;
    }

    public static int GetSmallPathingWorkUnit(int iteration)
    {
        ValidateIteration(iteration, PathingIterations, "Small pathing");

        return SMALL_MAIN_STREAM_PATH_BASE + iteration;
    }

    /// <summary>
    /// restartIndex counts from zero within the Validation block and is checked against
    /// ValidationRestarts.
    /// </summary>
    public static int GetLargeValidationWorkUnit(int restartIndex)
    {
        ValidateIteration(restartIndex, ValidationRestarts, "Large validation");

        return LARGE_MAIN_STREAM_VALIDATION_BASE + restartIndex;
    }

    public static int GetSmallValidationWorkUnit(int restartIndex)
    {
        ValidateIteration(restartIndex, ValidationRestarts, "Small validation");

        return SMALL_MAIN_STREAM_VALIDATION_BASE + restartIndex;
    }

    /// <summary>
    /// Half-open check: valid iterations run from 0 to max - 1, so a max of zero rejects every
    /// iteration.
    /// </summary>
    private static void ValidateIteration(int iteration, int max, string stageName)
    {
        if (iteration < 0 || iteration >= max)
        {
            throw new ArgumentOutOfRangeException(nameof(iteration),
                $"{stageName} iteration {iteration} out of range [0, {max})");
        }
    }

    // Boundary detection helpers

    /// <summary>
    /// Returns true if work unit is in Large scale range (Slope Sample through Final Preparation).
    /// </summary>
    public static bool IsLargeScaleWorkUnit(int workUnit)
    {
        // Reads the layout's whole range rather than the named properties, so it covers every
        // block of the scale.
        return Layout(ChunkScale.Large).Contains(workUnit);
    }

    /// <summary>
    /// Returns true if work unit is in Small scale range (Slope Sample through Final Preparation).
    /// </summary>
    public static bool IsSmallScaleWorkUnit(int workUnit)
    {
        return Layout(ChunkScale.Small).Contains(workUnit);
    }

    /// <summary>
    /// Returns true if work unit is in Massive scale range (Slope Sample through Final Preparation).
    /// </summary>
    public static bool IsMassiveScaleWorkUnit(int workUnit)
    {
        // Always false while Massive is off, because an empty layout contains nothing.
        return Layout(ChunkScale.Massive).Contains(workUnit);
    }

    /// <summary>
    /// Returns true if work unit number is within valid range (0 to TOTAL_WORK_UNITS_COUNT - 1).
    /// </summary>
    public static bool IsValidWorkUnit(int workUnit)
    {
        // Checks only the overall range, not which scale owns the unit.
        return workUnit >= 0 && workUnit < TOTAL_WORK_UNITS_COUNT;
    }

    /// <summary>
    /// True when the work unit lies in the Large or Small scale's range from pathing through final
    /// preparation, the range whose regeneration endpoints may be pruned away.
    /// </summary>
    public static bool IsPrunableUpperWorkUnit(int workUnit)
    {
        // Relies on Pathing, Validation and Final Prep being the last consecutive blocks of
        // FullPipeline, so the path base to Final Prep spans exactly those three; in the Rebuild
        // example that is 13-19 for Large and 25-31 for Small.
        return (workUnit >= LARGE_MAIN_STREAM_PATH_BASE && workUnit <= LARGE_FINAL_PREPARATION)
            || (workUnit >= SMALL_MAIN_STREAM_PATH_BASE && workUnit <= SMALL_FINAL_PREPARATION);
    }

    /// <summary>
    /// The gating work unit for a scale: the Large Slope Sample, the Small Slope Sample or, with groundwater
    /// enabled, the last Small water flow work unit, and the scale's first work unit otherwise.
    /// </summary>
    public static int GateFloor(ChunkScale scale)
    {
        // With groundwater on, the Small floor is the last Water Flow unit: in the Rebuild example
        // that is base 22 plus 3 iterations minus 1, giving 24. Massive falls to the default and
        // takes its First, which is 0 whether Massive is on or off.
        return scale switch
        {
            ChunkScale.Large => LARGE_SLOPE_SAMPLE,
            ChunkScale.Small when !WatershedsConfigAccess.GROUNDWATER_ENABLED => SMALL_SLOPE_SAMPLE,
            ChunkScale.Small => SMALL_WATER_FLOW_BASE + FlowIterations - 1,
            _ => Layout(scale).First,
        };
    }

    /// <summary>
    /// Returns true if the transition from fromWorkUnit to toWorkUnit is valid.
    /// </summary>
    public static bool IsValidTransition(int fromWorkUnit, int toWorkUnit)
    {
        // Only valid if incrementing by 1
        if (toWorkUnit != fromWorkUnit + 1)
        {
            return false;
        }

        // A successor at or past the total is refused even when it is exactly one more than
        // fromWorkUnit.
        return IsValidWorkUnit(toWorkUnit);
    }

    /// <summary>
    /// Converts a finished work unit to the generation stage it belongs to, so the scheduler knows which
    /// stage is complete. Negative work units map to NotStarted.
    /// </summary>
    public static GenerationStage GetStageForWorkUnit(int workUnit)
    {
        // Negatives are handled first because no layout contains them, and the scale lookup would
        // otherwise send them to the past-the-end branch.
        if (workUnit < 0)
        {
            return GenerationStage.NotStarted;
        }

        if (!TryGetScaleForWorkUnit(workUnit, out ChunkScale scale))
        {
            // Past every scale, so it is reported as the last Small stage.
            return GenerationStage.SmallFinalPreparation;
        }

        // Blocks cover the scale's range without gaps, so a unit the scale contains always falls
        // in some block and Value is present.
        StageBlock block = Layout(scale).BlockFor(workUnit)!.Value;

        return StageEnumFor(scale, block.Kind);
    }

    /// <summary>
    /// First work unit number for a given generation stage. -1 for NotStarted.
    /// </summary>
    public static int GetFirstWorkUnitForStage(GenerationStage stage)
    {
        if (stage == GenerationStage.NotStarted)
        {
            return -1;
        }

        (ChunkScale scale, StageKind kind) = ScaleAndKindFor(stage);

        // Throws through the null-forgiving Value when the scale has no block of that kind, as
        // with any Massive stage while Massive is off, because that layout has no blocks.
        return Layout(scale).BlockFor(kind)!.Value.Base;
    }

    /// <summary>
    /// Last work unit number for a given generation stage. -1 for NotStarted.
    /// </summary>
    public static int GetLastWorkUnitForStage(GenerationStage stage)
    {
        if (stage == GenerationStage.NotStarted)
        {
            return -1;
        }

        (ChunkScale scale, StageKind kind) = ScaleAndKindFor(stage);

        // Last is Base + Count - 1, so a single-unit stage has the same first and last number, and
        // a zero-count block yields one less than its first.
        return Layout(scale).BlockFor(kind)!.Value.Last;
    }

    /// <summary>
    /// Parses a work unit into its stage and iteration index.
    /// </summary>
    public static (WorkUnitStageType Type, int Iteration) ParseWorkUnit(int workUnit)
    {
        // Out-of-range numbers, negatives included, return Invalid with iteration -1 instead of
        // throwing.
        if (!TryGetScaleForWorkUnit(workUnit, out ChunkScale scale))
        {
            return (WorkUnitStageType.Invalid, -1);
        }

        StageBlock block = Layout(scale).BlockFor(workUnit)!.Value;

        // The iteration is the offset into the block: in the Rebuild example, unit 15 is Large
        // pathing iteration 15 - 13 = 2.
        return (StageTypeFor(scale, block.Kind), workUnit - block.Base);
    }

    /// <summary>The generation stage a scale stage kind maps to, for the scheduler's completion bookkeeping.</summary>
    private static GenerationStage StageEnumFor(ChunkScale scale, StageKind kind)
    {
        // Only the pairs the two pipelines can produce are listed, and any other pair throws.
        return (scale, kind) switch
        {
            (ChunkScale.Massive, StageKind.SlopeSample) => GenerationStage.MassiveSlopeSample,
            (ChunkScale.Massive, StageKind.Pathing) => GenerationStage.MassiveMainStreamPathing,
            (ChunkScale.Massive, StageKind.Validation) => GenerationStage.MassiveMainStreamValidation,
            (ChunkScale.Massive, StageKind.FinalPrep) => GenerationStage.MassiveFinalPreparation,
            (ChunkScale.Large, StageKind.SlopeSample) => GenerationStage.LargeSlopeSample,
            (ChunkScale.Large, StageKind.DrainPressure) => GenerationStage.LargeDrainPressure,
            (ChunkScale.Large, StageKind.WaterFlow) => GenerationStage.LargeWaterFlow,
            (ChunkScale.Large, StageKind.Pathing) => GenerationStage.LargeMainStreamPathing,
            (ChunkScale.Large, StageKind.Validation) => GenerationStage.LargeMainStreamValidation,
            (ChunkScale.Large, StageKind.FinalPrep) => GenerationStage.LargeFinalPreparation,
            (ChunkScale.Small, StageKind.SlopeSample) => GenerationStage.SmallSlopeSample,
            (ChunkScale.Small, StageKind.DrainPressure) => GenerationStage.SmallDrainPressure,
            (ChunkScale.Small, StageKind.WaterFlow) => GenerationStage.SmallWaterFlow,
            (ChunkScale.Small, StageKind.Pathing) => GenerationStage.SmallMainStreamPathing,
            (ChunkScale.Small, StageKind.Validation) => GenerationStage.SmallMainStreamValidation,
            (ChunkScale.Small, StageKind.FinalPrep) => GenerationStage.SmallFinalPreparation,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), $"No GenerationStage for {scale}/{kind}"),
        };
    }

    /// <summary>The type a stage block reports for a work unit in it, what ParseWorkUnit reads.</summary>
    private static WorkUnitStageType StageTypeFor(ChunkScale scale, StageKind kind)
    {
        return (scale, kind) switch
        {
            (ChunkScale.Massive, StageKind.SlopeSample) => WorkUnitStageType.MassiveSlopeSample,
            (ChunkScale.Massive, StageKind.Pathing) => WorkUnitStageType.MassiveMainStreamPathing,
            (ChunkScale.Massive, StageKind.Validation) => WorkUnitStageType.MassiveMainStreamValidation,
            (ChunkScale.Massive, StageKind.FinalPrep) => WorkUnitStageType.MassiveFinalPreparation,
            (ChunkScale.Large, StageKind.SlopeSample) => WorkUnitStageType.LargeSlopeSample,
            (ChunkScale.Large, StageKind.DrainPressure) => WorkUnitStageType.LargeDrainPressure,
            (ChunkScale.Large, StageKind.WaterFlow) => WorkUnitStageType.LargeWaterFlow,
            (ChunkScale.Large, StageKind.Pathing) => WorkUnitStageType.LargeMainStreamPathing,
            (ChunkScale.Large, StageKind.Validation) => WorkUnitStageType.LargeMainStreamValidation,
            (ChunkScale.Large, StageKind.FinalPrep) => WorkUnitStageType.LargeFinalPreparation,
            (ChunkScale.Small, StageKind.SlopeSample) => WorkUnitStageType.SmallSlopeSample,
            (ChunkScale.Small, StageKind.DrainPressure) => WorkUnitStageType.SmallDrainPressure,
            (ChunkScale.Small, StageKind.WaterFlow) => WorkUnitStageType.SmallWaterFlow,
            (ChunkScale.Small, StageKind.Pathing) => WorkUnitStageType.SmallMainStreamPathing,
            (ChunkScale.Small, StageKind.Validation) => WorkUnitStageType.SmallMainStreamValidation,
            (ChunkScale.Small, StageKind.FinalPrep) => WorkUnitStageType.SmallFinalPreparation,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), $"No WorkUnitStageType for {scale}/{kind}"),
        };
    }

    /// <summary>
    /// The (scale, kind) a generation stage names. The inverse of <see cref="StageEnumFor"/>.
    /// </summary>
    private static (ChunkScale Scale, StageKind Kind) ScaleAndKindFor(GenerationStage stage)
    {
        // Must stay the exact inverse of StageEnumFor; otherwise first and last lookups would
        // address a different block than the one GetStageForWorkUnit reports.
        return stage switch
        {
            GenerationStage.MassiveSlopeSample => (ChunkScale.Massive, StageKind.SlopeSample),
            GenerationStage.MassiveMainStreamPathing => (ChunkScale.Massive, StageKind.Pathing),
            GenerationStage.MassiveMainStreamValidation => (ChunkScale.Massive, StageKind.Validation),
            GenerationStage.MassiveFinalPreparation => (ChunkScale.Massive, StageKind.FinalPrep),
            GenerationStage.LargeSlopeSample => (ChunkScale.Large, StageKind.SlopeSample),
            GenerationStage.LargeDrainPressure => (ChunkScale.Large, StageKind.DrainPressure),
            GenerationStage.LargeWaterFlow => (ChunkScale.Large, StageKind.WaterFlow),
            GenerationStage.LargeMainStreamPathing => (ChunkScale.Large, StageKind.Pathing),
            GenerationStage.LargeMainStreamValidation => (ChunkScale.Large, StageKind.Validation),
            GenerationStage.LargeFinalPreparation => (ChunkScale.Large, StageKind.FinalPrep),
            GenerationStage.SmallSlopeSample => (ChunkScale.Small, StageKind.SlopeSample),
            GenerationStage.SmallDrainPressure => (ChunkScale.Small, StageKind.DrainPressure),
            GenerationStage.SmallWaterFlow => (ChunkScale.Small, StageKind.WaterFlow),
            GenerationStage.SmallMainStreamPathing => (ChunkScale.Small, StageKind.Pathing),
            GenerationStage.SmallMainStreamValidation => (ChunkScale.Small, StageKind.Validation),
            GenerationStage.SmallFinalPreparation => (ChunkScale.Small, StageKind.FinalPrep),
            _ => throw new ArgumentOutOfRangeException(nameof(stage), $"No (scale, kind) for stage {stage}"),
        };
    }
    #endregion
}

/// <summary>
/// One stage's block of work units: the kind it is, where it starts, and how many work units it spans.
/// </summary>
public readonly struct StageBlock
{
    public StageBlock(StageKind kind, int baseIndex, int count)
    {
        Kind = kind;
        Base = baseIndex;
        Count = count;
    }

    public StageKind Kind { get; }
    public int Base { get; }
    public int Count { get; }
    /// <summary>
    /// Inclusive end: a block at base 13 with count 4 ends at 16.
    /// </summary>
    public int Last => Base + Count - 1;

    /// <summary>
    /// A zero-count block contains nothing, because Last is below Base.
    /// </summary>
    public bool Contains(int workUnit)
    {
        return workUnit >= Base && workUnit <= Last;
    }
}

/// <summary>
/// All the cross scale metadata for one chunk scale's work units, derived from
/// <see cref="WorkUnitDefinitions"/>. Consumers query this instead of scanning the work unit counters.
/// </summary>
public sealed class ScaleWorkUnitLayout
{
    public ChunkScale Scale { get; }
    public StageBlock[] Blocks { get; }
    public int First { get; }
    public int Last { get; }
    /// <summary>
    /// True only for layouts made by Empty, where Last is First - 1; a built scale always has at
    /// least its one-unit Slope Sample.
    /// </summary>
    public bool IsEmpty => Last < First;

    public ScaleWorkUnitLayout(ChunkScale scale, StageBlock[] blocks, int first, int last)
    {
        Scale = scale;
        Blocks = blocks;
        First = first;
        Last = last;
    }

    /// <summary>A disabled scale's layout: no blocks, and a range that contains no work units.</summary>
    public static ScaleWorkUnitLayout Empty(ChunkScale scale, int cursor)
    {
        // Blocks is an empty array rather than null, so the BlockFor loops run zero times and
        // return null.
        return new ScaleWorkUnitLayout(scale, Array.Empty<StageBlock>(), cursor, cursor - 1);
    }

    public bool Contains(int workUnit)
    {
        return !IsEmpty && workUnit >= First && workUnit <= Last;
    }

    /// <summary>
    /// Returns the block whose range holds the unit; blocks do not overlap, so at most one matches,
    /// and null means the unit is outside this scale.
    /// </summary>
    public StageBlock? BlockFor(int workUnit)
    {
        for (int i = 0; i < Blocks.Length; i++)
        {
            if (Blocks[i].Contains(workUnit))
            {
                return Blocks[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Each kind appears at most once in a pipeline, so the first match is the only one, and null
    /// means the scale does not run that stage.
    /// </summary>
    public StageBlock? BlockFor(StageKind kind)
    {
        for (int i = 0; i < Blocks.Length; i++)
        {
            if (Blocks[i].Kind == kind)
            {
                return Blocks[i];
            }
        }

        return null;
    }

    /// <summary>
    /// The work unit the stage immediately before <paramref name="block"/> ends on, or <see cref="First"/> - 1
    /// when it is the scale's first block.
    /// </summary>
    public int LastUnitOfBlockBefore(StageBlock block)
    {
        // Matches by kind rather than by the whole value, so any block of the right kind finds its
        // position in this scale's pipeline.
        for (int i = 0; i < Blocks.Length; i++)
        {
            if (Blocks[i].Kind == block.Kind)
            {
                // In the Rebuild example, Large Pathing returns Water Flow's last unit, 12. For a
                // Slope Sample block this returns First - 1, which is 7 for Large and -1 for
                // Massive.
                return i == 0 ? First - 1 : Blocks[i - 1].Last;
            }
        }

        // Reached when the kind is not in this scale's pipeline, for example Drain Pressure on
        // Massive, or any kind on a disabled scale.
        throw new ArgumentException($"Block {block.Kind} is not part of scale {Scale}", nameof(block));
    }
}
