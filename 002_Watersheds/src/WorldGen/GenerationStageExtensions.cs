/*
 * Classifies generation stages by inclusive ranges of GenerationStage's numeric values. A stage's
 * scale therefore depends on its position between the named bounds: adding a stage inside a range
 * gives it that range's scale without other changes.
 */
using System;

namespace Watersheds.WorldGen
{
    /// <summary>
    /// Helpers for classifying <see cref="GenerationStage"/> values by chunk scale.
    /// </summary>
    public static class GenerationStageExtensions
    {
        /// <summary>True for the Large-scale refinement stages.</summary>
        public static bool IsLargeScaleStage(this GenerationStage stage)
            => (int)stage >= (int)GenerationStage.LargeSlopeSample &&
               (int)stage <= (int)GenerationStage.LargeFinalPreparation;

        /// <summary>True for the Small-scale refinement stages.</summary>
        public static bool IsSmallScaleStage(this GenerationStage stage)
            => (int)stage >= (int)GenerationStage.SmallSlopeSample &&
               (int)stage <= (int)GenerationStage.SmallFinalPreparation;

        /// <summary>True for the Massive-scale refinement stages.</summary>
        public static bool IsMassiveScaleStage(this GenerationStage stage)
            => (int)stage >= (int)GenerationStage.MassiveSlopeSample &&
               (int)stage <= (int)GenerationStage.MassiveFinalPreparation;

        /// <summary>
        /// Gets which <see cref="ChunkScale"/> value runs this stage.
        /// Returns <see cref="ChunkScale.Small"/> for the small slope-sample and drain-pressure stages (flow stages 0 and 1).
        /// </summary>
        /// <exception cref="ArgumentException">if the stage does not match an enum value.</exception>
        public static ChunkScale GetScale(this GenerationStage stage)
        {
            // Flow stages 0 and 1 are handled before the ranges, so they map to Small wherever they
            // sit in the enum.
            if (stage is GenerationStage.SmallSlopeSample or GenerationStage.SmallDrainPressure)
            {
                return ChunkScale.Small;
            }

            // Ranges are tested Massive, Large, Small; if two ranges overlapped, the first match
            // would win.
            if (IsMassiveScaleStage(stage))
            {
                return ChunkScale.Massive;
            }

            if (IsLargeScaleStage(stage))
            {
                return ChunkScale.Large;
            }

            if (IsSmallScaleStage(stage))
            {
                return ChunkScale.Small;
            }

            // Reached by any value outside all three ranges, including undefined values cast from
            // int.
            throw new ArgumentException($"Unknown stage scale: {stage}");
        }
    }
}
