// The game's stand-in (not the game): a client's view of the world's blocks. Blocks are shared with the server,
// block entities are the client's own copies: one is made (and initialized with the client's API) where the server
// spawns one, dropped where the server removes it, and refreshed from the server's tree attributes whenever the
// server marks it dirty, as the game sends block entity data to its clients.
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace Vintagestory.Common
{
    public class ClientBlockAccessorView : DispatchProxy
    {
        BlockAccessorStandIn shared;
        ClientMain client;
        readonly Dictionary<BlockPos, BlockEntity> blockEntities = new();

        public static ClientBlockAccessorView For(ClientMain client, BlockAccessorStandIn shared)
        {
            var view = Create<IBlockAccessor, ClientBlockAccessorView>() as ClientBlockAccessorView;
            view.client = client;
            view.shared = shared;
            shared.ClientViews.Add(view);
            return view;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            switch (targetMethod.Name)
            {
                case "GetBlockEntity":
                    var be = blockEntities.GetValueOrDefault((BlockPos)args[0]);
                    return targetMethod.ReturnType.IsInstanceOfType(be) ? be : null;
                case "MarkBlockEntityDirty": return null;
                default:
                    try { return targetMethod.Invoke(shared, args); }
                    catch (TargetInvocationException e) { throw e.InnerException; }
            }
        }

        internal void Spawn(BlockEntity serverEntity, string classname)
        {
            var api = client.ClientApi;
            var be = api.CreateBlockEntity(classname);
            if (be == null) return;
            be.Pos = serverEntity.Pos.Copy();
            be.CreateBehaviors(shared.GetBlock(be.Pos), client);
            blockEntities[be.Pos] = be;
            be.Initialize(api);
            Refresh(serverEntity);
        }

        internal void Refresh(BlockEntity serverEntity)
        {
            if (!blockEntities.TryGetValue(serverEntity.Pos, out var be)) return;
            var tree = new TreeAttribute();
            serverEntity.ToTreeAttributes(tree);
            be.FromTreeAttributes(tree, client);
        }

        internal void Remove(BlockPos pos)
        {
            if (blockEntities.Remove(pos, out var be)) be.OnBlockRemoved();
        }
    }

    public partial class BlockAccessorStandIn
    {
        public List<ClientBlockAccessorView> ClientViews { get; } = new();
    }
}
