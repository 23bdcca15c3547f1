/*
 * Block entity behaviour that reports whether a cloth system such as a rope is attached at its
 * block's position, using the ClothManager fetched in Initialize.
 */
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Watersheds.BlockEntities;

public class BEBehaviorPulley : BlockEntityBehavior
{
    private ClothManager clothManager;

    public BEBehaviorPulley(BlockEntity blockentity) : base(blockentity)
    {

    }
    public override void Initialize(ICoreAPI api, Vintagestory.API.Datastructures.JsonObject properties)
    {
        base.Initialize(api, properties);
        this.clothManager = api.ModLoader.GetModSystem<ClothManager>(true);
    }

    /// <summary>
    /// This stays false until Initialize has set the manager.
    /// </summary>
    public bool HasRopeAttached => this.clothManager?.GetClothSystemAttachedToBlock(this.Blockentity.Pos) != null;

}
