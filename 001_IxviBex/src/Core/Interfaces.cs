/*
 * Gives render passes and post effects a shared read-only view of their steps, so callers can
 * enumerate them without changing them.
 */
using System.Collections.Generic;

namespace IxviBex.Core;

/// Implemented by any class that owns a list of deferred render steps.
public interface IRenderPass
{
    IReadOnlyList<RenderStep> Steps { get; }
}

/// Implemented by any mod listing that owns one or more screen-space post effects.
public interface IPostEffect
{
    IReadOnlyList<PostStep> Steps { get; }
}
