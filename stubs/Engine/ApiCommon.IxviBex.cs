/*
 * The game's stand-in (not the game): the common API pieces the render add-on (IxviBex) reads —
 * config constants, math types, blocks, chunks, calendar, climate, entities and items — in plain
 * form. Values are kept in fields; nothing is simulated beyond what a caller reads back.
 */
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Config
{
    public static partial class RuntimeEnv
    {
        /// <summary>
        /// Fixed to Linux here; the game sets it from the system it actually runs on.
        /// </summary>
        public static OS OS = OS.Linux;
    }

    public enum OS { Windows, Linux }

    public static partial class GlobalConstants
    {
        public const int ChunkSizeBits = 5;
        public const int MaxAnimatedElements = 230;
        public const string DefaultDomain = "game";
    }

    public static partial class GamePaths
    {
        /// <summary>The path with the user's home folder replaced by "~".</summary>
        public static string RemoveUsername(string path)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return string.IsNullOrEmpty(home) || path == null ? path : path.Replace(home, "~");
        }
    }
}

namespace Vintagestory.API.MathTools
{
    public partial class Vec2f
    {
        public float X, Y;
        public Vec2f() { }
        public Vec2f(float x, float y) { X = x; Y = y; }
        public Vec2f Set(float x, float y) { X = x; Y = y; return this; }
    }

    public partial class Vec3f
    {
        public float R { get => X; set => X = value; }
        public float G { get => Y; set => Y = value; }
        public float B { get => Z; set => Z = value; }
        public Vec3f Set(Vec3f v) { X = v.X; Y = v.Y; Z = v.Z; return this; }
        public Vec3f Mul(float f) { X *= f; Y *= f; Z *= f; return this; }
        public Vec3f Add(float x, float y, float z) { X += x; Y += y; Z += z; return this; }
        public float this[int index] { get => index == 0 ? X : index == 1 ? Y : Z; set { if (index == 0) X = value; else if (index == 1) Y = value; else Z = value; } }
    }

    public partial class Vec3d
    {
        public double this[int index] { get => index == 0 ? X : index == 1 ? Y : Z; set { if (index == 0) X = value; else if (index == 1) Y = value; else Z = value; } }
        public Vec3d Sub(Vec3d v) { X -= v.X; Y -= v.Y; Z -= v.Z; return this; }
        public double SquareDistanceTo(double x, double y, double z) => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
        public double SquareDistanceTo(Vec3d v) => SquareDistanceTo(v.X, v.Y, v.Z);
    }

    public partial class Vec4f
    {
        public float X, Y, Z, W;
        public Vec4f() { }
        public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public float R { get => X; set => X = value; }
        public float G { get => Y; set => Y = value; }
        public float B { get => Z; set => Z = value; }
        public float A { get => W; set => W = value; }
        public Vec3f XYZ => new Vec3f(X, Y, Z);
        public Vec4f Set(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; return this; }
        public float this[int index] { get => index switch { 0 => X, 1 => Y, 2 => Z, _ => W }; set { switch (index) { case 0: X = value; break; case 1: Y = value; break; case 2: Z = value; break; default: W = value; break; } } }
    }

    public partial class Vec4d
    {
        public double X, Y, Z, W;
        public Vec4d() { }
        public Vec4d(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public Vec4d Set(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; return this; }
    }


    public partial class BlockPos
    {
        public BlockPos SetAndCorrectDimension(int x, int y, int z) { X = x; Y = y % 32768; Z = z; dimension = y / 32768; return this; }
        public BlockPos AddCopy(Vec3i v) => AddCopy(v.X, v.Y, v.Z);
        public BlockPos Set(double x, double y, double z) { X = (int)x; Y = (int)y; Z = (int)z; return this; }
    }

    public partial class BlockFacing
    {
        public static readonly Vec3i[] ALLNORMALI = { new(0, 0, -1), new(1, 0, 0), new(0, 0, 1), new(-1, 0, 0), new(0, 1, 0), new(0, -1, 0) };
    }

    public partial class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public float MinX => Math.Min(X1, X2);
        public float MinY => Math.Min(Y1, Y2);
        public float MinZ => Math.Min(Z1, Z2);
        public float MaxX => Math.Max(X1, X2);
        public float MaxY => Math.Max(Y1, Y2);
        public float MaxZ => Math.Max(Z1, Z2);
        public float XSize => MaxX - MinX;
        public float YSize => MaxY - MinY;
        public float ZSize => MaxZ - MinZ;
        public static Cuboidf Default() => new Cuboidf(0, 0, 0, 1, 1, 1);
    }

    public partial class Sphere
    {
        public float x, y, z, radius, radiusY, radiusZ;
        public Sphere() { }
        public Sphere(float x, float y, float z, float dx, float dy, float dz) { this.x = x; this.y = y; this.z = z; radius = dx; radiusY = dy; radiusZ = dz; }
    }

    public static partial class ColorUtil
    {
        /// <summary>Hue, saturation, value (0..255 each) to a packed colour, red in the low byte, alpha 255.</summary>
        public static int HsvToRgba(int h, int s, int v, int a = 255)
        {
            double hh = h / 255.0 * 6, ss = s / 255.0, vv = v / 255.0;
            int sector = (int)Math.Floor(hh) % 6;
            double f = hh - Math.Floor(hh);
            double p = vv * (1 - ss), q = vv * (1 - ss * f), t = vv * (1 - ss * (1 - f));
            (double r, double g, double b) = sector switch { 0 => (vv, t, p), 1 => (q, vv, p), 2 => (p, vv, t), 3 => (p, q, vv), 4 => (t, p, vv), _ => (vv, p, q) };
            return (int)(r * 255) | (int)(g * 255) << 8 | (int)(b * 255) << 16 | a << 24;
        }

        /// <summary>A packed colour (red in the low byte) to 0..1 channels.</summary>
        public static Vec3f ToRGBVec3f(int color, ref Vec3f outVal)
        {
            outVal ??= new Vec3f();
            return outVal.Set((color & 0xff) / 255f, (color >> 8 & 0xff) / 255f, (color >> 16 & 0xff) / 255f);
        }
    }

    public static partial class MapUtil
    {
        public static long Index2dL(int x, int z, int sizeX) => (long)z * sizeX + x;
    }

    public partial class Vec3iAndFacingFlags
    {
        public int X, Y, Z, extIndexOffset;
    }

    /// <summary>
    /// The cells in front of each block face (sides in facing order) around its centre cell: the two neighbours along the
    /// face's first axis (-, +), the two along its second, then the four diagonals (--, -+, +-, ++); each with its
    /// offset in the tesselator's extended (34-wide) arrays.
    /// </summary>
    public static partial class CubeFaceVertices
    {
        public static Vec3iAndFacingFlags[][] blockFaceVerticesCentered = new Vec3iAndFacingFlags[6][];
        static CubeFaceVertices()
        {
            var steps = new (int U, int W)[] { (-1, 0), (1, 0), (0, -1), (0, 1), (-1, -1), (-1, 1), (1, -1), (1, 1) };
            for (int side = 0; side < 6; side++)
            {
                var n = BlockFacing.ALLNORMALI[side];
                int[] normal = { n.X, n.Y, n.Z };
                int axis = Array.FindIndex(normal, v => v != 0);
                blockFaceVerticesCentered[side] = steps.Select(step =>
                {
                    var o = (int[])normal.Clone();
                    o[(axis + 1) % 3] += step.U;
                    o[(axis + 2) % 3] += step.W;
                    return new Vec3iAndFacingFlags { X = o[0], Y = o[1], Z = o[2], extIndexOffset = (o[1] * 34 + o[2]) * 34 + o[0] };
                }).ToArray();
            }
        }
    }

    /// <summary>Frustum planes from a projection·view matrix; a sphere is inside unless fully outside one plane.</summary>
    public partial class FrustumCulling
    {
        readonly double[][] planes = { new double[4], new double[4], new double[4], new double[4], new double[4], new double[4] };
        public float lod0BiasSq = 0.25f, lod2BiasSq = 4;
        public double shadowRangeX, shadowRangeZ;
        /// <summary>
        /// The player position is ignored here and only the six planes are kept; the game also
        /// keeps it for its distance and level-of-detail checks.
        /// </summary>
        public void CalcFrustumEquations(BlockPos playerPos, double[] projectionMatrix, double[] modelViewMatrix)
        {
            double[] m = Mat4d.Mul(new double[16], projectionMatrix, modelViewMatrix);
            for (int i = 0; i < 6; i++)
            {
                int row = i / 2; double sign = i % 2 == 0 ? 1 : -1;
                for (int c = 0; c < 4; c++) planes[i][c] = m[c * 4 + 3] + sign * m[c * 4 + row];
            }
        }
        public bool SphereInFrustum(double x, double y, double z, double radius)
        {
            foreach (var p in planes)
            {
                double len = Math.Sqrt(p[0] * p[0] + p[1] * p[1] + p[2] * p[2]);
                if (len > 0 && (p[0] * x + p[1] * y + p[2] * z + p[3]) / len < -radius) return false;
            }
            return true;
        }
        public bool SphereInFrustum(Sphere s) => SphereInFrustum(s.x, s.y, s.z, s.radius);
    }
}

namespace Vintagestory.API.Common
{
    public enum EnumChunkDirtyReason { NewlyLoaded, MarkedDirty, BlockChanged }
    public enum EnumCameraMode { FirstPerson, Overhead, Other }
    public enum EnumItemRenderTarget { Gui, Ground }

    public partial class Block
    {
        public Cuboidf[] SelectionBoxes;
        public bool DoNotRenderAtLod2;
        public EnumChunkRenderPass RenderPass;
        public bool[] SideAo = new bool[6];
        public bool[] SideOpaque = new bool[6];
        public bool AllSidesOpaque { get => SideOpaque.All(s => s); set { for (int i = 0; i < 6; i++) SideOpaque[i] = value; } }
        /// <summary>The block's variant values, read as a relaxed dictionary (a missing key gives null).</summary>
        public new RelaxedReadOnlyDictionary<string, string> Variant { get => new(base.Variant); set => base.Variant = value == null ? new() : new(value.Inner); }

        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
        public T GetBehavior<T>() where T : BlockBehavior => BlockBehaviors.OfType<T>().FirstOrDefault();
        public string FirstCodePart(int posFromLeft = 0) { var parts = Code?.Path.Split('-'); return parts == null || posFromLeft >= parts.Length ? null : parts[posFromLeft]; }
        public string LastCodePart(int posFromRight = 0) { var parts = Code?.Path.Split('-'); return parts == null || posFromRight >= parts.Length ? null : parts[parts.Length - 1 - posFromRight]; }
        /// <summary>
        /// Does nothing here; the game's version also lets the block's behaviours react and removes
        /// the block entity at the position.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos) { }
    }


    public abstract partial class BlockEntityBehavior
    {
        public Block Block => Blockentity?.Block;
    }


    /// <summary>Defaults for an accessor without chunks: no block entities, maps or climate; light from the light levels.</summary>
    public partial interface IBlockAccessor
    {
        int RegionSize => 512;
        /// <summary>
        /// Block light comes out grey here, each channel the block light level over 31 (level 31
        /// gives 1, 0 gives 0); the game tints block light with the colours of its light sources.
        /// </summary>
        Vec4f GetLightRGBs(BlockPos pos)
        {
            float block = GetLightLevel(pos, EnumLightLevelType.OnlyBlockLight) / 31f, sun = GetLightLevel(pos, EnumLightLevelType.OnlySunLight) / 31f;
            return new Vec4f(block, block, block, sun);
        }
    }

    public partial interface IChunkBlocks
    {
        int GetBlockId(int index3d, int layer) => layer == BlockLayersAccess.Fluid ? GetFluid(index3d) : this[index3d];
    }

    public partial interface IChunkLight
    {
        int GetSunlight(int index3d);
        int GetBlocklight(int index3d);
    }

    /// <summary>Defaults for a chunk kept as plain blocks: never empty or disposed, no light data of its own.</summary>
    public partial interface IWorldChunk
    {
        IChunkBlocks Blocks => Data;
        IChunkLight Lighting => null;
        bool Empty => false;
        bool Disposed => false;
        /// <summary>
        /// Reads give null and an assigned set is dropped here; the game's chunks keep the
        /// positions of their light sources.
        /// </summary>
        HashSet<int> LightPositions { get => null; set { } }
        void Unpack_ReadOnly() { }
        int GetLightAbsorptionAt(int index3d, BlockPos blockPos, IList<Block> blockTypes)
        {
            int id = Data[index3d];
            return id >= 0 && id < blockTypes.Count && blockTypes[id] != null ? blockTypes[id].LightAbsorption : 0;
        }
    }



    public partial interface IGameCalendar
    {
        float HoursPerDay { get; }
        double TotalHours { get; }
        double TotalDays { get; }
        float DayLightStrength { get; }
        float MoonLightStrength { get; }
        float SunLightStrength { get; }
        Vec3f GetSunPosition(Vec3d pos, double totalDays);
    }

    public partial interface IWorldAccessor
    {
        /// <summary>
        /// No calendar here, so callers get null; worlds in the game always provide one.
        /// </summary>
        IGameCalendar Calendar => null;
        /// <summary>
        /// No map chunk is ever reported as loaded here; the game lists the indices of the map
        /// chunks it has loaded.
        /// </summary>
        long[] LoadedMapChunkIndices => Array.Empty<long>();
    }




    public partial class AttachmentPoint
    {
        public string Code;
        public double PosX, PosY, PosZ, RotationX, RotationY, RotationZ;
    }

    public partial class AttachmentPointAndPose
    {
        public AttachmentPoint AttachPoint;
        public float[] AnimModelMatrix = Mat4f.Create();
    }

    public partial class ModelTransform
    {
        public FastVec3f Origin = new(0.5f, 0.5f, 0.5f), Rotation, Translation, ScaleXYZ = new(1, 1, 1);
        public ModelTransform EnsureDefaultValues() => this;
    }

    public partial class AnimationManagerStandIn : IAnimationManager
    {
        public Dictionary<string, object> ActiveAnimationsByAnimCode { get; } = new();
    }

    public partial interface IAnimationManager
    {
        Dictionary<string, object> ActiveAnimationsByAnimCode { get; }
    }

    public partial interface IAssetOrigin
    {
        string OriginPath { get; }
        bool TryLoadAsset(IAsset asset);
        List<IAsset> GetAssets(AssetCategory category, bool shouldLoad = true);
    }

    public partial class AssetCategory
    {
        public string Code;
        public AssetCategory(string code) { Code = code; }
        public static AssetCategory shaders = new("shaders");
        public static AssetCategory shaderincludes = new("shaderincludes");
        public static AssetCategory textures = new("textures");
        public override string ToString() => Code;
    }
}

namespace Vintagestory.API.Common.Entities
{
    using Vintagestory.API.Common;

    public partial class EntityPos
    {
        public double InternalY => Y + Dimension * 32768;
    }

    public partial class Entity
    {
        public Cuboidf CollisionBox = new(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f);
        public Cuboidf SelectionBox = new(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f);
        public Cuboidf OriginSelectionBox = new(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f);
        public bool FeetInLiquid, InLava, IsRendered = true;
        public IAnimationManager AnimManager = new AnimationManagerStandIn();
    }

}

namespace Vintagestory.API.Common
{
    using Vintagestory.API.Common.Entities;

    public partial class EntityAgent : Entity
    {
        public float BodyYaw;
        public Entity MountedOn;
        public virtual ItemSlot LeftHandItemSlot { get; set; } = new ItemSlot();
        public virtual ItemSlot RightHandItemSlot { get; set; } = new ItemSlot();
    }

    public partial class EntityPlayer
    {
        public Vec3d CameraPos = new();
        public bool selfNowShadowPass;
    }

    public partial class EntityItem : Entity
    {
        public ItemSlot Slot;
    }
}

namespace Vintagestory.API.Datastructures
{

}

namespace Vintagestory.API.Server
{
    using Vintagestory.API.Common;

    public partial interface IChunkProvider
    {
        /// <summary>
        /// Throws here for any coordinates; the game computes the chunk's index from them.
        /// </summary>
        long ChunkIndex3D(int chunkX, int chunkY, int chunkZ) => throw new NotSupportedException();
        IWorldChunk GetUnpackedChunkFast(int chunkX, int chunkY, int chunkZ, bool notRecentlyAccessed = false) => GetChunk(chunkX, chunkY, chunkZ);
    }
}

namespace Vintagestory.API.Util
{
    public partial class RelaxedReadOnlyDictionary<TKey, TValue>
    {
        readonly IDictionary<TKey, TValue> inner;
        public RelaxedReadOnlyDictionary(IDictionary<TKey, TValue> inner) { this.inner = inner; }
        public IDictionary<TKey, TValue> Inner => inner;
        public static implicit operator RelaxedReadOnlyDictionary<TKey, TValue>(Dictionary<TKey, TValue> values) => new(values);
        public TValue this[TKey key] => key != null && inner.TryGetValue(key, out var v) ? v : default;
        public bool ContainsKey(TKey key) => inner.ContainsKey(key);
        public int Count => inner.Count;
    }
}

namespace Vintagestory.API.Common
{
    public partial class ItemStack
    {
        public int Id => Collectible is Block block ? block.BlockId : (Collectible as Item)?.ItemId ?? 0;
    }
}
