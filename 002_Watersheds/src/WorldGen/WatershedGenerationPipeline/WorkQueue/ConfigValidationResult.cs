using System.Collections.Generic;

using Watersheds.Config;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue
{
    /// <summary>
    /// Records the locked-in specs present in this save, the values newly resolved from this
    /// save's configs, and resolved values that conflict with overrideable locked-in specs. See
    /// <see cref="ConfigValidator.Validate"/> for how this is produced.
    /// </summary>
    public class ConfigValidationResult
    {
        /// <summary>
        /// The table to store for this world/new world: locked-in specs preserved, new entries added.
        /// Caller must persist.
        /// </summary>
        public WorkUnitWorldConfig StoredConfig { get; init; }

        /// <summary>Specs whose effective values this save overrode, to read off. Empty when there were none.</summary>
        public List<string> OverriddenDetails { get; init; } = new List<string>();

        /// <summary>
        /// Set when the effective config's values mismatch the saved config in a way that is not
        /// repairable. The server is shut down on this, because loading the save anyway would corrupt it.
        /// </summary>
        public string IncompatibleSaveDetail { get; init; }

        /// <summary>True when something was overridden this save.</summary>
        public bool HasOverriddenValues => OverriddenDetails.Count > 0;

        /// <summary>True when the save cannot be loaded at all rather than repaired.</summary>
        public bool IsSaveIncompatible => IncompatibleSaveDetail != null;
    }
}
