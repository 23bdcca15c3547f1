/*
 * Creates one executor per work-unit stage type when constructed and hands out the executor for
 * any work unit. Executors sit in an array indexed by stage type, so GetExecutor only parses the
 * unit into a stage type and reads that slot. One instance serves every chunk and every unit of
 * its stage type.
 */
using System;
using Vintagestory.API.Server;
using Watersheds.WorldGen.Terrain;
using Watersheds.WorldGen.WatershedGenerationPipeline.DrainPressureStages.Large;
using Watersheds.WorldGen.WatershedGenerationPipeline.DrainPressureStages.Small;
using Watersheds.WorldGen.WatershedGenerationPipeline.FinalPreparationStages.Large;
using Watersheds.WorldGen.WatershedGenerationPipeline.FinalPreparationStages.Massive;
using Watersheds.WorldGen.WatershedGenerationPipeline.FinalPreparationStages.Small;
using Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Large;
using Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Massive;
using Watersheds.WorldGen.WatershedGenerationPipeline.MainStreamValidationStages.Small;
using Watersheds.WorldGen.WatershedGenerationPipeline.PathingStages.Large;
using Watersheds.WorldGen.WatershedGenerationPipeline.PathingStages.Massive;
using Watersheds.WorldGen.WatershedGenerationPipeline.PathingStages.Small;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Large;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Massive;
using Watersheds.WorldGen.WatershedGenerationPipeline.SlopeSampleStages.Small;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.Large;
using Watersheds.WorldGen.WatershedGenerationPipeline.WaterFlowStages.Small;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

public class ExecutorFactory
{
    private readonly IWorkUnitExecutor[] executors;

    public ExecutorFactory(ICoreServerAPI api, int regionSize, GenTerraSampler terrainSampler)
    {
        // The array has one slot per enum member, so each stage type's numeric value must be below
        // that count. Slots not assigned below, including the one for Invalid, stay null.
        int stageTypeCount = Enum.GetValues<WorkUnitStageType>().Length;
        executors = new IWorkUnitExecutor[stageTypeCount];

        // The world seed goes to the Large and Massive slope samplers; the Small sampler gets the
        // API and region size instead.
        int seed = api.WorldManager.Seed;

        executors[(int)WorkUnitStageType.SmallSlopeSample] = new SmallSlopeSampleExecutor(
            api,
            regionSize,
            terrainSampler
        );

        executors[(int)WorkUnitStageType.SmallDrainPressure] = new SmallDrainPressureExecutor();
        executors[(int)WorkUnitStageType.SmallWaterFlow] = new SmallWaterFlowExecutor();

        executors[(int)WorkUnitStageType.SmallMainStreamPathing] = new SmallMainStreamPathingExecutor();

        executors[(int)WorkUnitStageType.SmallMainStreamValidation] =
            new SmallMainStreamValidationExecutor();

        executors[(int)WorkUnitStageType.SmallFinalPreparation] = new SmallFinalPreparationExecutor();

        executors[(int)WorkUnitStageType.LargeSlopeSample] = new LargeSlopeSampleExecutor(
            terrainSampler,
            seed
        );

        executors[(int)WorkUnitStageType.LargeDrainPressure] = new LargeDrainPressureExecutor();
        executors[(int)WorkUnitStageType.LargeWaterFlow] = new LargeWaterFlowExecutor();

        executors[(int)WorkUnitStageType.LargeMainStreamPathing] = new LargeMainStreamPathingExecutor();

        executors[(int)WorkUnitStageType.LargeMainStreamValidation] =
            new LargeMainStreamValidationExecutor();

        executors[(int)WorkUnitStageType.LargeFinalPreparation] = new LargeFinalPreparationExecutor();

        // Unlike Small and Large, Massive gets no drain-pressure or water-flow executor here.
        executors[(int)WorkUnitStageType.MassiveSlopeSample] = new MassiveSlopeSampleExecutor(
            terrainSampler,
            seed
        );

        executors[(int)WorkUnitStageType.MassiveMainStreamPathing] = new MassiveMainStreamPathingExecutor();

        executors[(int)WorkUnitStageType.MassiveMainStreamValidation] =
            new MassiveMainStreamValidationExecutor();

        executors[(int)WorkUnitStageType.MassiveFinalPreparation] =
            new MassiveFinalPreparationExecutor();
    }

    /// <summary>
    /// The unit's position within its block is discarded; only the stage type picks the executor.
    /// </summary>
    public IWorkUnitExecutor GetExecutor(int workUnit)
    {
        (WorkUnitStageType stageType, _) = WorkUnitDefinitions.ParseWorkUnit(workUnit);

        // A unit that does not parse throws ArgumentOutOfRangeException, and the message reports
        // the total unit count.
        if (stageType == WorkUnitStageType.Invalid)
        {
            throw new ArgumentOutOfRangeException(
                nameof(workUnit),
                $"Invalid work unit: {workUnit}. Total work units: {WorkUnitDefinitions.TOTAL_WORK_UNITS_COUNT}"
            );
        }

        // A valid stage type with no registered executor throws InvalidOperationException instead
        // of returning null.
        return executors[(int)stageType]
            ?? throw new InvalidOperationException(
                $"No executor registered for stage type: {stageType}"
            );
    }
}
