/*
 * Tracks how far the player's eyes have adapted to darkness as a 0–1 value, and publishes the
 * resulting desaturation and smoothed sun light through DarkVisionMod's static fields. Update runs
 * each frame: it reads body, look-target and held light from LightDetectionSystem, picks a target
 * adaptation, lets night vision or missing sky access override it, then moves currentAdaptation
 * toward the target at config-driven rates. Adapting and recovering take separate paths, and
 * recovery is sped up by brighter light and scaled by distance. ResetAdaptation zeroes all
 * progress.
 */
using System;
using Vintagestory.API.Common;

namespace DarkVision
{
    /// <summary>
    /// Handles eye adaptation logic including light detection, adaptation progress,
    /// desaturation, and time-based updates.
    /// </summary>
    public class EyeAdaptationSystem
    {
        
        
        /// <summary>
        /// Latest update snapshot time in world ms.
        /// Used only as fallback by client tick callbacks.
        /// </summary>
        public long LastUpdateMs { get; set; }
        // Core adaptation values
        public float currentAdaptation;
        /// <summary>
        /// Recomputed on every Update; CalculateTargetAdaptation may return currentAdaptation
        /// itself, meaning hold the current level.
        /// </summary>
        private float targetAdaptation;
        public float CurrentAdaptation => currentAdaptation;
        public float TargetAdaptation => targetAdaptation;
        /// <summary>
        /// Night vision drains adaptation over this many seconds, then forces it to 0.
        /// </summary>
        private float NIGHT_VISION_TRANSITION_TIME = 2.0f; // Time in seconds to transition from night vision to manual darkness adaptation

        
        // Night vision transition tracking
        private float nightVisionTransitionTimer = 0f;
        /// <summary>
        /// Edge detector: the transition timer restarts only on the first frame night vision is
        /// worn.
        /// </summary>
        private bool wasWearingNightVision = false;
        
        // Desaturation
        private float currentDesaturation = 0f;
        
        // Temporal smoothing for sun light (per-player)
        private float currentSmoothedSunLight = 0f;
        
        
        // Configuration
        private DarkVisionConfig config;
        
        public EyeAdaptationSystem(DarkVisionConfig config)
        {
            this.config = config;
        }
        
        /// <summary>
        /// Updates configuration after reload.
        /// </summary>
        public void UpdateConfig(DarkVisionConfig newConfig)
        {
            this.config = newConfig;
        }
        
        /// <summary>
        /// Main update method - handles all adaptation logic.
        /// Called every frame by the client.
        /// </summary>
        public void Update(
            EntityPlayer player,
            LightDetectionSystem lightDetection,
            float deltaTime,
            float heldLightLevel,
            bool hasNightVision)
        {
            // World elapsed milliseconds also serve as the timestamp for the look-target query
            // below.
            LastUpdateMs = player.World.ElapsedMilliseconds;

            // Get light levels
            float rawPlayerLight = lightDetection.GetPlayerLightLevel(player);
            float rawSunLight = lightDetection.GetPlayerSunLight(player);
            
            // Temporal Smoothing for SUN LIGHT
            // This ensures "slow to recover" (bridges) and "smooth day/night cycle"
            // Decay = Speed. Higher = Faster.
            float lambda = 4.0f; 
            // Exponential smoothing that does not depend on frame rate: with lambda 4 and a 0.05 s
            // frame, 1 - e^-0.2 ≈ 0.18 of the gap closes, so a jump from 0 to 15 reads about 2.7
            // after the first frame.
            currentSmoothedSunLight += (rawSunLight - currentSmoothedSunLight) * (1f - MathF.Exp(-lambda * deltaTime));
            
            // Export for Renderer
            DarkVisionMod.SmoothedSunLight = this.currentSmoothedSunLight; // User requested ONLY temporal smoothing, no base floor
            
            // Use RAW light for ADAPTATION logic (so we still adapt in dark caves)
            float playerLight = rawPlayerLight;
            
            
            // Calculate desired adaptation based on body light
            float unadaptationMultiplier = 1.0f; // Default multiplier
            // Body light alone sets the first target; the raycast and held-light steps each
            // recompute it from the brightest light seen so far.
            targetAdaptation = CalculateTargetAdaptation(rawPlayerLight);
            
            // Raycast detection (look target)
            float raycastLightLevel = 0f;
            float raycastDistance = -1f;
            // A distance of -1 means no hit. Distance only scales recovery when the look target is
            // at least MinUnadaptationBrightnessLevel; a dimmer target leaves the multiplier at 1.
            if (config.EnableRaycastDetection)
            {
                var res = lightDetection.GetLookTargetLight(player, LastUpdateMs);
                raycastLightLevel = res.MaxLight;
                raycastDistance = res.Distance;
                if (raycastLightLevel > 0f)
                {
                    playerLight = Math.Max(rawPlayerLight, raycastLightLevel);
                    targetAdaptation = CalculateTargetAdaptation(playerLight);
                    
                    // Apply distance multiplier to unadaptation
                    if (raycastDistance >= 0 && raycastLightLevel >= config.MinUnadaptationBrightnessLevel)
                    {
                        unadaptationMultiplier = CalculateDistanceMultiplier(raycastDistance);
                    }
                }
            }
            
            // Check if holding a light source
            bool hasHeldLight = heldLightLevel > 0f;
            if (hasHeldLight)
            {
                // Still update playerLight for unadaptation logic if held light is brighter
                playerLight = Math.Max(playerLight, heldLightLevel);
                // A held light is evaluated at distance 0, and the larger of that multiplier and
                // the raycast one is kept.
                targetAdaptation = CalculateTargetAdaptation(playerLight);
                
                // Apply distance multiplier to unadaptation from held light (always center, distance = 0)
                unadaptationMultiplier = Math.Max(unadaptationMultiplier, CalculateDistanceMultiplier(0f));
            }
            
            // Night vision - applies to ALL modes, ignores all timings
            if (hasNightVision)
            {
                // Detect transition into night vision
                if (!wasWearingNightVision)
                {
                    // Just started wearing night vision
                    nightVisionTransitionTimer = 0f;
                }
                wasWearingNightVision = true;
                nightVisionTransitionTimer += deltaTime;
                
                // Each step is proportional to what remains: every frame removes deltaTime / 2 of
                // the current value, so 0.8 with a 0.05 s frame drops by 0.02. After 2 s the value
                // is set to 0 outright.
                if (nightVisionTransitionTimer < NIGHT_VISION_TRANSITION_TIME)
                {
                    // Quick 2-second linear deactivation
                    float deadaptationRate = currentAdaptation / NIGHT_VISION_TRANSITION_TIME;
                    currentAdaptation = Math.Max(0f, currentAdaptation - deadaptationRate * deltaTime);
                }
                else
                {
                    // Fully deactivated
                    currentAdaptation = 0f;
                }
                
                // Skip ALL other adaptation logic
                targetAdaptation = 0f;
                // The early return skips the sky check, the adaptation rates and the desaturation
                // update; currentDesaturation keeps its old value and resumes from it once night
                // vision is taken off.
                DarkVisionMod.DesaturationStrength = 0f;
                return;
            }
            else
            {
                // Clearing both here makes every new night-vision period start its 2 s drain from
                // zero.
                wasWearingNightVision = false;
                nightVisionTransitionTimer = 0f;
            }
            
            // Apply adaptation cap when holding a light source (only if > 0)
            // Prevents adaptation from being complete when holding configured light sources
            if (hasHeldLight && config.LightSourceAdaptationCap > 0f)
            {
                // Check if player is in dark area (body light is below MinBrightnessLevel)
                if (rawPlayerLight > config.MinBrightnessLevel)
                {
                    // Not in dark area: stop adapting (targetAdaptation = 0)
                    targetAdaptation = 0f;
                }
                else
                {
                    // In dark area: cap at configured value
                    targetAdaptation = Math.Max(targetAdaptation, config.LightSourceAdaptationCap);
                }
            }

            // Sky access check
            if (config.EnableSkyCheck)
            {
                // We use the player's current position.
                var skyResult = lightDetection.CheckSkyAccess(player);
                
                // Without sky access, force target to 0
                if (!skyResult.HasSkyAccess)
                {
                    // Applied after the held-light rule, this also overrides the held-light floor.
                    targetAdaptation = 0f;
                }
            }
            
            // Update adaptation progress
            UpdateAdaptation(targetAdaptation, deltaTime, playerLight, unadaptationMultiplier);
            
            // Desaturation driven by the raw sun light level:
            // below DesatEndLight -> full (1.0), above DesatStartLight -> none (0.0).
            
            float currentSun;
            // Desaturation follows raw sun light, not the smoothed value: with start 10 and end 4,
            // sun 7 gives 1 - (7 - 4) / 6 = 0.5.
            float desatRange = config.DesatStartLight - config.DesatEndLight;
            if (desatRange > 0)
            {
                currentSun = 1.0f - Math.Clamp((rawSunLight - config.DesatEndLight) / desatRange, 0f, 1f);
            }
            else
            {
                 // Fallback if start <= end (weird config)
                 currentSun = (rawSunLight <= config.DesatEndLight) ? 1.0f : 0.0f;
            }
            
            // Moves at most 0.2 per second toward the goal, so a full swing between 0 and 1 takes
            // 5 s.
            const float desaturationSpeed = 0.2f;
            currentDesaturation = currentSun > currentDesaturation 
                ? Math.Min(currentDesaturation + desaturationSpeed * deltaTime, currentSun)
                : Math.Max(currentDesaturation - desaturationSpeed * deltaTime, currentSun); 
            
            DarkVisionMod.DesaturationStrength = currentDesaturation * config.MaxDesaturationStrength;
        }
        
        
        
        /// <summary>
        /// Calculates distance-based multiplier using linear falloff.
        /// Creates a circular gradient from inner (bright) to outer (dark).
        /// </summary>
        private float CalculateDistanceMultiplier(float distance)
        {
            // Beyond raycast max distance, return 0
            if (distance >= config.RaycastMaxDistance)
                return 0f;
            
            // Linear falloff from 1.0 at closeRangeStart to 0.0 at raycastMaxDistance
            if (distance >= config.CloseRangeStart)
            {
                // Same banding as DynamicLightSystem's copy: 0 at or beyond RaycastMaxDistance,
                // falling from 1 at CloseRangeStart, a fixed CloseRangeMultiplier up to
                // CloseRangeEnd, and a blend in between.
                float range = config.RaycastMaxDistance - config.CloseRangeStart;
                if (range <= 0) return 0f;
                return Math.Clamp((config.RaycastMaxDistance - distance) / range, 0f, 1f);
            }
            // Close range boost - gentle curve
            else if (distance <= config.CloseRangeEnd)
            {
                return config.CloseRangeMultiplier;
            }
            else
            {
                // Gentle transition zone between close range and normal range
                float transitionRange = config.CloseRangeStart - config.CloseRangeEnd;
                float t = (config.CloseRangeStart - distance) / transitionRange;
                return 1f + t * (config.CloseRangeMultiplier - 1f);
            }
        }
        
        /// <summary>
        /// Calculates target adaptation based on total light level.
        /// Returns 0 if bright, 0-1 if in dark.
        /// </summary>
        private float CalculateTargetAdaptation(float lightLevel)
        {
            // Three bands: at or above MinUnadaptationBrightnessLevel the target is 0; at or below
            // MinBrightnessLevel it scales with darkness (MinBrightnessLevel 4 and light 1 give
            // 0.75); in between the current value is returned, so UpdateAdaptation changes
            // nothing.
            if (lightLevel >= config.MinUnadaptationBrightnessLevel)
            {
                return 0f;
            }
            
            if (lightLevel <= config.MinBrightnessLevel)
            {
                // MinBrightnessLevel <= 0: avoid division by zero, adapt fully.
                if (config.MinBrightnessLevel <= 0f)
                {
                    return 1.0f;
                }
                return Math.Clamp(1f - (lightLevel / config.MinBrightnessLevel), 0f, 1f);
            }
            
            // No target change when between darkness and threshold
            return currentAdaptation;
        }
        
        /// <summary>
        /// Equal values leave adaptation untouched; only the direction of the gap chooses between
        /// the adapting and recovering paths.
        /// </summary>
        private void UpdateAdaptation(float targetValue, float deltaTime, float effectiveLightLevel, float unadaptationMultiplier)
        {
            if (targetValue > currentAdaptation)
            {
                AdaptToDarkness(targetValue, deltaTime);
            }
            else if (targetValue < currentAdaptation)
            {
                DeadaptToLight(targetValue, deltaTime, effectiveLightLevel, unadaptationMultiplier);
            }
        }
        
        private void AdaptToDarkness(float targetValue, float deltaTime)
        {
            // A non-positive AdaptationTime jumps straight to the target.
            if (config.AdaptationTime <= 0)
            {
                currentAdaptation = targetValue;
                return;
            }
            
            // This is an exact, case-sensitive match; any other string uses the linear path below.
            if (config.AdaptationMode == "ramp")
            {
                // Ramp mode runs two linear phases. With RampTargetPercent 60, RampTime 10 and
                // AdaptationTime 60, a target of 1 rises at 0.06 per second to 0.6 within 10 s,
                // then at (1 - 0.6) / 50 = 0.008 per second, reaching 1 at 60 s.
                float rampTargetValue = targetValue * (config.RampTargetPercent / 100f);
                
                if (currentAdaptation < rampTargetValue)
                {
                    float rampRate = rampTargetValue / config.RampTime;
                    currentAdaptation = Math.Min(
                        currentAdaptation + rampRate * deltaTime,
                        Math.Min(targetValue, rampTargetValue));
                }
                else
                {
                    // The second phase's rate uses 1 - rampTargetValue whatever the target is;
                    // when RampTime is not below AdaptationTime there is no second phase, and
                    // adaptation stays at the ramp level.
                    float remainingTime = config.AdaptationTime - config.RampTime;
                    if (remainingTime > 0)
                    {
                        float v = (1 - rampTargetValue) / remainingTime;
                        currentAdaptation = Math.Min(
                            currentAdaptation + v * deltaTime,
                            targetValue);
                    }
                }
            }
            else
            {
                // Linear mode: a full 0 → 1 swing takes AdaptationTime seconds, for example about
                // 0.033 per second with 30.
                float adaptationRate = 1f / config.AdaptationTime;
                currentAdaptation = Math.Min(
                    currentAdaptation + adaptationRate * deltaTime,
                    targetValue);
            }
        }
        
        private void DeadaptToLight(float targetValue, float deltaTime, float effectiveLightLevel, float unadaptationMultiplier)
        {
            float lossTime = config.AdaptationLossTime;
            // A non-positive loss time snaps straight to the target.
            if (lossTime <= 0)
            {
                currentAdaptation = targetValue;
                return;
            }
            
            float baseUnadaptationRate = 1f / lossTime;
            
            // Light above MinUnadaptationBrightnessLevel speeds recovery, scaling up to
            // MaxUnadaptationMultiplier at MaxUnadaptationLightLevel: with 8, 15 and 4, light 11.5
            // gives t = 0.5 and a 2.5× rate.
            if (effectiveLightLevel > config.MinUnadaptationBrightnessLevel)
            {
                float range = config.MaxUnadaptationLightLevel - config.MinUnadaptationBrightnessLevel;
                // A non-positive range becomes tiny, so any light above the threshold reaches the
                // full multiplier.
                if (range <= 0) range = 0.0001f;
                
                float t = (effectiveLightLevel - config.MinUnadaptationBrightnessLevel) / range;
                t = Math.Clamp(t, 0f, 1f);
                
                float multiplier = 1f + t * (config.MaxUnadaptationMultiplier - 1f);
                baseUnadaptationRate *= multiplier;
            }
            
            // Apply distance multiplier
            baseUnadaptationRate *= unadaptationMultiplier;
            
            // A distance multiplier of 0, as for a bright look target at or beyond
            // RaycastMaxDistance with no held light, stops recovery for that frame; the result
            // never drops below the target.
            currentAdaptation = Math.Max(
                currentAdaptation - baseUnadaptationRate * deltaTime,
                targetValue);
        }
        
        /// <summary>
        /// Zeroes progress, timers and smoothing, but LastUpdateMs and the values already published
        /// to DarkVisionMod stay as they are until the next Update.
        /// </summary>
        public void ResetAdaptation()
        {
            currentAdaptation = 0f;
            targetAdaptation = 0f;
            currentDesaturation = 0f;
            nightVisionTransitionTimer = 0f;
            wasWearingNightVision = false;
            currentSmoothedSunLight = 0f;
        }
    }
}
