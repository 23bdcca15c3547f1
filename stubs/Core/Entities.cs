// The game's stand-in (not the game): entities and the player entity, in their plainest form.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public partial class EntityPos
    {
        public double X, Y, Z;
        public float Yaw, Pitch, Roll;
        public int Dimension;
        public EntityPos() { }
        public EntityPos(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);
        public EntityPos SetPos(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public EntityPos Copy() => new EntityPos(X, Y, Z) { Yaw = Yaw, Pitch = Pitch, Roll = Roll, Dimension = Dimension };
    }

    public partial class Entity
    {
        static long nextId = 1;
        /// <summary>
        /// Ids come here from a static counter, counting from 1 as each entity is built; in the
        /// game the server assigns the id when the entity is spawned.
        /// </summary>
        public long EntityId = nextId++;
        public IWorldAccessor World;
        public ICoreAPI Api;
        public EntityPos Pos = new();
        public bool Alive = true;
        public AssetLocation Code;
        public Vec3d LocalEyePos = new(0, 1.6, 0);
        public virtual void Initialize(ICoreAPI api) { Api = api; World = api.World; }
    }
}

namespace Vintagestory.API.Common
{
    public partial class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public IPlayer Player => World?.PlayerByUid(PlayerUID);
    }
}
