/*
 * Exposes the client add-on's dark-vision state to other add-ons as a mod system that loads only
 * on the client. On client start it looks up the DarkVisionMod instance once. The adaptation,
 * look-target and sky getters then read through that instance's adaptationSystem and
 * lightDetection members, and return neutral values while those are null. The brightness,
 * desaturation and forced-lag members read and write DarkVisionMod's static fields directly, so
 * they work even before the lookup.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace DarkVision
{
    public class DarkVisionAPI : ModSystem
    {
        /// <summary>
        /// Null until StartClientSide runs, so every member that goes through it checks for null
        /// first.
        /// </summary>
        private DarkVisionMod? clientMod;

        public override bool ShouldLoad(EnumAppSide forSide)
        {
            // Only the client side loads this system, so no instance of it exists on a server.
            return forSide == EnumAppSide.Client;
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            base.StartClientSide(api);
            clientMod = api.ModLoader.GetModSystem<DarkVisionMod>();
        }

        public float GetAdaptationLevel()
        {
            // Returns 0 instead of throwing while the mod or its adaptation system is not yet
            // available.
            if (clientMod?.adaptationSystem == null) return 0f;
            return clientMod.adaptationSystem.CurrentAdaptation;
        }

        public float GetTargetAdaptationLevel()
        {
            if (clientMod?.adaptationSystem == null) return 0f;
            return clientMod.adaptationSystem.TargetAdaptation;
        }

        public LightDetectionSystem.LightRaycastResult GetLookTargetLight(EntityPlayer player)
        {
            // MaxLight 0 with Distance -1 is the same empty result that LightDetectionSystem
            // starts its cache with.
            if (clientMod?.lightDetection == null || player == null)
                return new LightDetectionSystem.LightRaycastResult { MaxLight = 0, Distance = -1 };

            // The detection system compares this timestamp with its update interval, so calls
            // inside that interval get its cached result.
            long now = player.World.ElapsedMilliseconds;
            return clientMod.lightDetection.GetLookTargetLight(player, now);
        }

        /// <summary>
        /// Returns current raw MinUnlitBright value
        /// </summary>
        public float GetCurrentMinUnlitBright()
        {
            return DarkVisionMod.CurrentMinUnlitBright;
        }

        /// <summary>
        /// Returns smoothed MinUnlitBright value
        /// </summary>
        public float GetSmoothedMinUnlitBright()
        {
            return DarkVisionMod.SmoothedMinUnlitBright;
        }

        /// <summary>
        /// Returns current desaturation strength (0 = full color, 1 = grayscale)
        /// </summary>
        public float GetDesaturationStrength()
        {
            return DarkVisionMod.DesaturationStrength;
        }

        /// <summary>
        /// Returns whether player has sky access.
        /// null = sky check disabled, true/false = result
        /// </summary>
        public bool? HasSkyAccess(EntityPlayer player)
        {
            if (clientMod?.lightDetection == null || player == null)
                return null;

            // Returns null rather than false when the config disables the check, so callers can
            // tell "disabled" apart from "no sky".
            if (!clientMod.GetActiveConfig().EnableSkyCheck)
                return null;

            // This is the smoothed state, which changes only after several agreeing samples, not
            // the outcome of the latest single ray test.
            var result = clientMod.lightDetection.CheckSkyAccess(player);
            return result.HasSkyAccess;
        }

        /// <summary>
        /// Sets forced lag value (0.0-1.0).
        /// Call ClearForcedLag() to return to normal calculation.
        /// </summary>
        /// <param name="value">Lag value from 0.0 (no lag) to 1.0 (full lag)</param>
        public void SetForcedLag(float value)
        {
            // Out-of-range input is clamped, so 1.5 becomes 1 and -0.2 becomes 0.
            DarkVisionMod.ForcedLag = System.Math.Clamp(value, 0f, 1f);
        }

        /// <summary>
        /// Clears forced lag value, returning to normal lag calculation.
        /// </summary>
        public void ClearForcedLag()
        {
            DarkVisionMod.ForcedLag = null;
        }

        /// <summary>
        /// Returns true if lag is currently being forced.
        /// </summary>
        public bool IsLagForced()
        {
            return DarkVisionMod.ForcedLag.HasValue;
        }
    }
}
