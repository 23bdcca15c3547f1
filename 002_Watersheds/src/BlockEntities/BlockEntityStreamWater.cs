/*
 * Block entity for stream water that stores a push vector and a width factor and saves both in its
 * tree attributes. It reports itself as never hot and ignores cooling, so temperature-driven code
 * leaves it unchanged.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Watersheds.BlockEntities;

/// <summary>
/// Stream water block entity which only pushes entities based on a remembered flow vector and metadata.
/// </summary>
public class BlockEntityStreamWater : BlockEntity, ITemperatureSensitive
{
    /// <summary>
    /// Serves both as the constructor default and as the fallback when a saved tree has no
    /// widthFactor.
    /// </summary>
    private const float DefaultMediumWidthFactor = 0.5f;


    /// <summary>
    /// Constructs a new Stream BlockEntity.
    /// </summary>
    public BlockEntityStreamWater()
    {
        this.PushVector = new Vec3d(0.0, 0.0, 0.0);
        this.WidthFactor = DefaultMediumWidthFactor;
    }

    /// <summary>
    /// Water that is going in this direction and uses physics to push entities.
    /// </summary>
    public Vec3d PushVector { get; set; }

    /// <summary>
    /// Not actually really applied yet.
    /// </summary>
    public float WidthFactor { get; set; }

    public override void CreateBehaviors(Block block, IWorldAccessor worldForResolve)
    {
        // Only the block is assigned and base is not called, so no behaviours are created for this
        // entity.
        Block = block; // so the client knows what model to render.
    }

    /// <summary>
    /// Saves stream-specific attributes for persistence.
    /// </summary>
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        // When the vector is null, no push keys are written, and loading then uses the fallback
        // values in FromTreeAttributes.
        if (this.PushVector != null)
        {
            tree.SetDouble("pushX", this.PushVector.X);
            tree.SetDouble("pushY", this.PushVector.Y);
            tree.SetDouble("pushZ", this.PushVector.Z);
        }

        tree.SetFloat("widthFactor", this.WidthFactor);
    }

    /// <summary>
    /// Restores stream-specific attributes from persisted data.
    /// </summary>
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        // A missing pushX reads as 0.05, while missing Y and Z read as 0. An entity saved without
        // push data therefore loads with a small push along X, not the zero vector set in the
        // constructor.
        double pushX = tree.GetDouble("pushX", 0.05);
        double pushY = tree.GetDouble("pushY");
        double pushZ = tree.GetDouble("pushZ");
        this.PushVector = new Vec3d(pushX, pushY, pushZ);
        this.WidthFactor = tree.GetFloat("widthFactor", DefaultMediumWidthFactor);
    }


    /// <summary>
    /// Always false, so callers see this water as never hot.
    /// </summary>
    public bool IsHot => false;

    // Flowing water is always cool
    public void CoolNow(float amountRel, OnStackToCool onStackToCoolCallback)
    { }
}
