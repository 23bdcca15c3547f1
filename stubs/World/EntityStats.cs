/*
 * Stand-in for the game's entity stats and particles (not the game). A stat category blends the
 * values set on it under their codes; particles are counted by the world that spawns them, since
 * nothing shows them.
 */
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumStatBlendType { FlatSum, FlatMultiplier }

    /// <summary>Stat categories of an entity: each blends its base value (1) with the values set under codes.</summary>
    public partial class EntityStats
    {
        readonly Dictionary<string, (EnumStatBlendType blend, Dictionary<string, float> values)> categories = new();

        public void Register(string category, EnumStatBlendType blendType = EnumStatBlendType.FlatSum)
            => categories[category] = (blendType, categories.TryGetValue(category, out var c) ? c.values : new());

        public EntityStats Set(string category, string code, float value, bool persistent = false)
        {
            if (!categories.TryGetValue(category, out var c)) categories[category] = c = (EnumStatBlendType.FlatSum, new());
            c.values[code] = value;
            return this;
        }

        public EntityStats Remove(string category, string code)
        {
            if (categories.TryGetValue(category, out var c)) c.values.Remove(code);
            return this;
        }

        /// <summary>FlatSum: 1 + the values; FlatMultiplier: 1 times (1 + the values). An unknown category throws, as the game's does.</summary>
        public float GetBlended(string category)
        {
            var (blend, values) = categories[category];
            float sum = values.Values.Sum();
            return blend == EnumStatBlendType.FlatMultiplier ? 1f * (1f + sum) : 1f + sum;
        }
    }

    public partial class SimpleParticleProperties : IParticlePropertiesProvider
    {
        public Vec3d MinPos;
        public Vec3d AddPos = new Vec3d();
        public Vec3f MinVelocity = new Vec3f();
        public float LifeLength = 1;
        public float MinQuantity = 1;
        public EnumParticleModel ParticleModel = EnumParticleModel.Cube;
        public int Color;
        public float MinSize = 1;
        public float MaxSize = 1;
    }

    public partial class EntityPlayer
    {
        public EntityStats Stats { get; } = new();
    }
}
