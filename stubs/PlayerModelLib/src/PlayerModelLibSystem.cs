// Stand-in for the PlayerModelLib mod (see README), written from what Vanity calls. It takes over the
// player's skin (PlayerSkinBehavior) and worn gear (WearablesTesselatorBehavior) on the client, and lets
// other mods skip a worn item through the BeforeWearableTesselated event.
using Vintagestory.API.Common;

namespace PlayerModelLib;

public class PlayerModelLibSystem : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        api.RegisterEntityBehaviorClass("extraskinnable", typeof(PlayerSkinBehavior));
        api.RegisterEntityBehaviorClass("playerinventory", typeof(WearablesTesselatorBehavior));
    }
}
