// The game's stand-in (see README): entity behaviour classes by code. Each side's API keeps its own
// registry: the stand-in's own behaviours first, then what mods register (a mod may replace one).
using Vintagestory.GameContent;

namespace Vintagestory.API.Common
{
    public partial interface ICoreAPI
    {
        void RegisterEntityBehaviorClass(string className, Type entityBehavior);
    }
}

namespace Vintagestory.Common
{
    public abstract partial class CoreAPIBase
    {
        public readonly Dictionary<string, Type> EntityBehaviorClasses = new()
        {
            ["extraskinnable"] = typeof(EntityBehaviorExtraSkinnable),
            ["playerinventory"] = typeof(EntityBehaviorPlayerInventory),
        };

        public void RegisterEntityBehaviorClass(string className, Type entityBehavior) => EntityBehaviorClasses[className] = entityBehavior;
    }
}
