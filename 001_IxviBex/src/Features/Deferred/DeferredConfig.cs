/*
 * Holds the deferred lighting settings as JSON-serialized flags, plus a computed, non-serialized
 * Usable property that also checks the shared conflict report.
 */
using Newtonsoft.Json;
using IxviBex.Core;

namespace IxviBex.Features.Deferred;

public class DeferredConfig
{
    /// <summary>Feature flag.</summary>
    public bool Enabled { get; set; } = true;

    public bool Debug { get; set; }

    public bool DebugBakedBlockLight { get; set; }

    public bool DebugRelightFloor { get; set; }

    /// <summary>
    /// True when the effect may render. False unless the feature is enabled and no terrain conflict exists.
    /// </summary>
    [JsonIgnore]
    public bool Usable => Enabled && !ConflictReport.TerrainConflict;
}
