/*
 * Builds the cross-scale gates for each chunk scale once, at type initialization, and hands them
 * out by scale. Small chunks get gates toward Large units and Large chunks toward Massive units.
 * Massive chunks get none. The Large gates exist only when the Massive layout has work units.
 */
namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

/// <summary>
/// Topology of every active cross-scale gate. The immutable gate arrays are prebuilt forward dependency
/// indices: looking up a scale returns its gates without inspecting unrelated child state.
/// </summary>
public static class CrossScaleGates
{
    private static readonly CrossScaleGate[][] gatesByScale;

    static CrossScaleGates()
    {
        gatesByScale = new CrossScaleGate[3][];

        // A block with base B and N iterations spans B..B+N-1, so all four values here are last
        // units: of Large pathing, Large validation, Small pathing and Small validation, in that
        // order.
        int massiveChildPath =
            WorkUnitDefinitions.LARGE_MAIN_STREAM_PATH_BASE
            + WorkUnitDefinitions.PathingIterations
            - 1;
        int largeChildValidation =
            WorkUnitDefinitions.LARGE_MAIN_STREAM_VALIDATION_BASE
            + WorkUnitDefinitions.ValidationRestarts
            - 1;
        int largeChildPath =
            WorkUnitDefinitions.SMALL_MAIN_STREAM_PATH_BASE
            + WorkUnitDefinitions.PathingIterations
            - 1;
        int smallChildValidation =
            WorkUnitDefinitions.SMALL_MAIN_STREAM_VALIDATION_BASE
            + WorkUnitDefinitions.ValidationRestarts
            - 1;

        gatesByScale[(int)ChunkScale.Massive] = System.Array.Empty<CrossScaleGate>();

        // With no Massive work units there is no parent work to wait on, so Large chunks carry no
        // gates.
        if (WorkUnitDefinitions.Layout(ChunkScale.Massive).IsEmpty)
        {
            gatesByScale[(int)ChunkScale.Large] = System.Array.Empty<CrossScaleGate>();
        }
        else
        {
            // Massive uses its own restart count, MassiveValidationRestarts, not
            // ValidationRestarts.
            int massiveChildValidation =
                WorkUnitDefinitions.MASSIVE_MAIN_STREAM_VALIDATION_BASE
                + WorkUnitDefinitions.MassiveValidationRestarts
                - 1;

            // A Large chunk's first validation unit follows its last pathing unit and needs the
            // last Massive validation unit. Its final preparation follows its last validation unit
            // and needs Massive final preparation.
            gatesByScale[(int)ChunkScale.Large] = new[]
            {
                new CrossScaleGate(
                    massiveChildPath,
                    WorkUnitDefinitions.LARGE_MAIN_STREAM_VALIDATION_BASE,
                    massiveChildValidation),
                new CrossScaleGate(
                    largeChildValidation,
                    WorkUnitDefinitions.LARGE_FINAL_PREPARATION,
                    WorkUnitDefinitions.MASSIVE_FINAL_PREPARATION),
            };
        }

        gatesByScale[(int)ChunkScale.Small] = new[]
        {
            new CrossScaleGate(
                largeChildPath,
                WorkUnitDefinitions.SMALL_MAIN_STREAM_VALIDATION_BASE,
                largeChildValidation),
            new CrossScaleGate(
                smallChildValidation,
                WorkUnitDefinitions.SMALL_FINAL_PREPARATION,
                WorkUnitDefinitions.LARGE_FINAL_PREPARATION),
        };
    }

    /// <summary>
    /// Returns the shared array itself, not a copy, so callers must not write into it.
    /// </summary>
    public static CrossScaleGate[] For(ChunkScale scale)
    {
        return gatesByScale[(int)scale];
    }
}
