using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace IxviBex.Features.DynamicShadows.Scheduling;

/// Wind presence state.
internal enum WindState : byte
{
    /// Initial state – no job has run yet.
    Unknown,
    /// A job is queued and has not run yet.
    Pending,
    /// The job has run and the chunk has no wind-exposed components.
    None,
    /// The job ran and found ≥ 1 wind-exposed component.
    Present
}
