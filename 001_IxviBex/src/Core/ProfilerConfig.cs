/*
 * Holds the single setting that turns the feature profiler on; it is off by default.
 */
namespace IxviBex.Core;

public class ProfilerConfig
{
    /// <summary>Master switch for the <see cref="FeatureProfiler"/>.</summary>
    public bool Enabled { get; set; } = false;
}
