// The game's stand-in (not the game): what a player would see of a block and of the hand, in words, for the start.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.Common
{
    public partial class StandInGame
    {
        /// <summary>The block at the position, the block each client's world holds there, and the plain public state (properties and fields) of its block entity and behaviours, on the server and on each client.</summary>
        public IEnumerable<string> DescribeBlock(BlockPos pos)
        {
            yield return BlockAccessor.GetBlock(pos, BlockLayersAccess.Solid).Code + (BlockAccessor.GetBlock(pos, BlockLayersAccess.Fluid) is { BlockId: > 0 } fluid ? " in " + fluid.Code : "");
            foreach (var c in Clients)
                yield return $"client {c.Player.PlayerName} holds: " + (c.WorldMap.GetChunk(pos.X / 32, pos.Y / 32, pos.Z / 32) == null ? "(no chunk here)" : c.ChunkBlockAccessor.GetBlock(pos).Code.ToString());
            var sides = new List<(string, IBlockAccessor)> { ("server", BlockAccessor) };
            sides.AddRange(Clients.Select(c => ("client " + c.Player.PlayerName, c.BlockAccessor)));
            foreach (var (side, accessor) in sides)
            {
                if (accessor.GetBlockEntity(pos) is not { } be) continue;
                foreach (object part in be.Behaviors.Prepend<object>(be))
                {
                    var members = part.GetType().GetProperties().Select(p => (p.Name, Type: p.PropertyType, Value: (Func<object, object>)p.GetValue))
                        .Concat(part.GetType().GetFields().Select(f => (f.Name, Type: f.FieldType, Value: (Func<object, object>)f.GetValue)));
                    var state = members.Where(m => m.Type.IsEnum || m.Type.IsPrimitive).Select(m => $"{m.Name}={m.Value(part)}");
                    yield return $"{side}: {part.GetType().Name} {string.Join(" ", state)}";
                }
            }
        }

        /// <summary>The stack in the player's hand, with a liquid container's contents.</summary>
        public string DescribeHeld(string playerName)
        {
            var stack = Server.players.First(p => p.PlayerName == playerName).InventoryManager.ActiveHotbarSlot.Itemstack;
            if (stack == null) return "nothing";
            var content = (stack.Collectible as BlockLiquidContainerBase)?.GetContent(stack);
            return $"{stack.StackSize} {stack.Collectible.Code}" + (content != null ? $" holding {content.StackSize} {content.Collectible.Code}" : "");
        }
    }
}
