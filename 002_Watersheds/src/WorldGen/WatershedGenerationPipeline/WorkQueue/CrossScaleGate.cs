/*
 * Ties one work unit of a chunk to a unit of its parent-scale chunk: three unit indices, fixed at
 * construction, with no behaviour of their own.
 */
namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

/// <summary>
/// A parent-scale stage owns more than the terrain applied from its own cone. It also flushes, validates,
/// and freezes the child fine-terrain consequences already reported by completed child cones.
/// </summary>
/// <remarks>
/// Those child consequences can likewise feed the parent path and validation machinery. Requiring the terminal
/// child final-preparation unit closes both directions of that contract.
/// </remarks>
public readonly struct CrossScaleGate
{
    public CrossScaleGate(
        int localPrerequisite,
        int localGatedUnit,
        int parentRequiredUnit)
    {
        LocalPrerequisite = localPrerequisite;
        LocalGatedUnit = localGatedUnit;
        ParentRequiredUnit = parentRequiredUnit;
    }

    /// <summary>
    /// A unit of the same chunk; in the gates CrossScaleGates builds, it is the last unit of a
    /// pathing or validation block.
    /// </summary>
    public int LocalPrerequisite { get; }

    public int LocalGatedUnit { get; }

    /// <summary>
    /// A unit index at the parent scale, such as a Large or Massive validation or final-preparation
    /// unit.
    /// </summary>
    public int ParentRequiredUnit { get; }
}
