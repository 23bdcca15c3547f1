// Water wheels turn in stream current: pushes along one side of the rim drive the wheel.
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;
using Watersheds.BlockEntities;
using Xunit;

public class WaterWheelTests
{
    [Fact]
    public void StreamWaterPushingUnderTheWheelTurnsIt()
    {
        using var game = Host.Start("Watersheds");
        var wheelPos = new BlockPos(400, 110, 400);
        game.PlaceBlock("game:waterwheel-north", wheelPos);
        var wheel = game.BlockAccessor.GetBlockEntity(wheelPos).GetBehavior<BEBehaviorMPWaterWheel>();

        // Stream water along the bottom of the rim, flowing east.
        for (int dx = -1; dx <= 1; dx++)
        {
            var pos = wheelPos.AddCopy(dx, -1, 0);
            game.BlockAccessor.SpawnBlockEntity("StreamWater", pos);
            ((BlockEntityStreamWater)game.BlockAccessor.GetBlockEntity(pos)).PushVector = new Vec3d(0.05, 0, 0);
        }

        game.Tick(1100);
        Assert.True(wheel.FlowRate > 0);
        Assert.NotNull(wheel.PropagationDirection);
    }

    [Fact]
    public void StreamWaterUnderAnEastFacingWheelTurnsIt()
    {
        using var game = Host.Start("Watersheds");
        var wheelPos = new BlockPos(400, 110, 400);
        game.PlaceBlock("game:waterwheel-east", wheelPos);
        var wheel = game.BlockAccessor.GetBlockEntity(wheelPos).GetBehavior<BEBehaviorMPWaterWheel>();

        // One block of stream water under the hub, flowing south along the rim.
        var pos = wheelPos.DownCopy();
        game.BlockAccessor.SpawnBlockEntity("StreamWater", pos);
        ((BlockEntityStreamWater)game.BlockAccessor.GetBlockEntity(pos)).PushVector = new Vec3d(0, 0, 0.05);

        game.Tick(1100);
        Assert.True(wheel.FlowRate > 0);
    }
}
