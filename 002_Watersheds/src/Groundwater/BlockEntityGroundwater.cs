/*
 * Runs a short-lived seep at one wall position. On the server, a repeating tick places fluid at
 * TargetWaterPos until a configured wall-clock duration has passed, then places a final fluid
 * block and removes the entity. On the client, drip particles are spawned while the synced
 * isSeeping flag is set. isSeeping, startTime and TargetWaterPos are written to tree attributes
 * and pushed to clients by MarkDirty, which is how the client starts and stops particles.
 * SetTargetWaterPos must supply a target, because a null target counts as blocked and ends the
 * seep on the first tick. isCleanedUp makes removal happen once.
 */
using System;
using System.Numerics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Watersheds.Config;

namespace Watersheds.Groundwater
{
    /// <summary>
    /// Brief water seep entity spawned during worldgen at discovered stone walls.
    /// Ticks on server to drip water blocks, renders water particles on client.
    /// </summary>
    public class BlockEntityGroundwater : BlockEntity
    {
        private const string SeepWaterBlockCode = "water-still-2";
        private const string FinalWaterBlockCode = "water-still-7";

        /// <summary>
        /// Wall-clock start of the seep, saved as ticks, so time spent while the server is down
        /// still counts toward the duration.
        /// </summary>
        private DateTime startTime;

        /// <summary>
        /// Zero means no seep listener was registered; CleanupAndRemove relies on this to skip
        /// unregistering.
        /// </summary>
        private long tickListenerId;
        private long particleTickListenerId;

        /// <summary>
        /// On the server this is set once by StartSeeping and cleared by cleanup. On the client it
        /// comes from synced attributes and gates the particle listener.
        /// </summary>
        private bool isSeeping;
        /// <summary>
        /// Set once by CleanupAndRemove; later ticks and spawn calls check it and do nothing.
        /// </summary>
        private bool isCleanedUp;

        public BlockPos? TargetWaterPos { get; private set; }

        private bool HasSeepDurationElapsed
        {
            get
            {
                // Example: with a configured duration of 30 seconds, a seep started 31 seconds ago
                // reports true.
                double elapsed = (DateTime.Now - startTime).TotalSeconds;
                return elapsed >= WatershedsConfigAccess.GROUNDWATER_DRIP_TIME_SECONDS;
            }
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            if (api.Side == EnumAppSide.Server)
            {
                // A fresh entity has isSeeping false, while one restored from saved attributes
                // already has it true, so the flag selects between starting and resuming.
                if (!isSeeping)
                {
                    StartSeeping();
                }
                else
                {
                    ResumeSeepingAfterServerRestart();
                }
            }

            // The client starts particles only when the synced state says the seep is running.
            if (api.Side == EnumAppSide.Client && isSeeping)
            {
                StartDrippingParticles();
            }
        }

        /// <summary>
        /// After a server restart, the in-memory tick listener is gone, but the entity block was loaded from disk.
        /// Decide: if the seep window already elapsed during downtime, fill and clean up immediately;
        /// otherwise re-register the tick listener so seeping continues from where it stopped.
        /// </summary>
        private void ResumeSeepingAfterServerRestart()
        {
            if (HasSeepDurationElapsed)
            {
                SpawnWaterAtTarget(FinalWaterBlockCode);
                CleanupAndRemove();
                return;
            }

            // Re-registers the listener without resetting startTime, so the original duration
            // window still applies.
            RegisterSeepTickListener();
        }

        public void SetTargetWaterPos(BlockPos pos)
        {
            TargetWaterPos = pos;
            // Pushes the target to clients, which need it for the blocked check and the particle
            // offset.
            MarkDirty(true);
        }

        // --- Server-side seep logic ---

        private void StartSeeping()
        {
            isSeeping = true;
            startTime = DateTime.Now;
            RegisterSeepTickListener();
            MarkDirty(true);
        }

        private void RegisterSeepTickListener()
        {
            // Converts the configured seconds to milliseconds, truncating the result; for example,
            // 0.5 seconds becomes 500 ms.
            int intervalMs = (int)(WatershedsConfigAccess.GROUNDWATER_SEEP_INTERVAL_SECONDS * 1000.0);
            tickListenerId = RegisterGameTickListener(OnSeepTick, intervalMs);
        }

        private void OnSeepTick(float dt)
        {
            // Cleanup may already have run from a blocked check or a restart resume, so stop
            // before touching the world again.
            if (isCleanedUp)
            {
                return;
            }

            // A blocked target ends the seep early without placing the final water.
            if (IsTargetBlocked())
            {
                CleanupAndRemove();
                return;
            }

            if (HasSeepDurationElapsed)
            {
                SpawnWaterAtTarget(FinalWaterBlockCode);
                CleanupAndRemove();
            }
            else
            {
                // Each tick rewrites the seep fluid at the same target until the duration ends.
                SpawnWaterAtTarget(SeepWaterBlockCode);
            }
        }

        /// <summary>
        /// True when the target cannot accept water — unset, or occupied by a non-air block
        /// in the solid layer.
        /// </summary>
        private bool IsTargetBlocked()
        {
            if (TargetWaterPos == null)
            {
                return true;
            }

            // Only the solid layer is checked, so water already in the fluid layer does not block;
            // this lets each tick overwrite the previous water.
            Block existing = Api.World.BlockAccessor.GetBlock(TargetWaterPos, BlockLayersAccess.Solid);
            // A null block lookup is treated as open.
            return existing != null && existing.BlockMaterial != EnumBlockMaterial.Air;
        }

        private void SpawnWaterAtTarget(string waterBlockCode)
        {
            if (isCleanedUp || TargetWaterPos == null)
            {
                return;
            }

            // Repeats the check because ResumeSeepingAfterServerRestart calls this without
            // checking first.
            if (IsTargetBlocked())
            {
                CleanupAndRemove();
                return;
            }

            // The block is looked up by code on every call. If the code is unknown, nothing is
            // placed and the seep keeps running until it times out.
            Block waterBlock = Api.World.GetBlock(new AssetLocation(waterBlockCode));
            if (waterBlock != null)
            {
                Api.World.BlockAccessor.SetBlock(waterBlock.BlockId, TargetWaterPos, BlockLayersAccess.Fluid);
                // The neighbour update lets surrounding blocks react to the newly placed fluid.
                Api.World.BlockAccessor.TriggerNeighbourBlockUpdate(TargetWaterPos);
            }
        }

        // --- Client-side particle logic ---

        private void StartDrippingParticles()
        {
            if (Api.Side != EnumAppSide.Client || !isSeeping)
            {
                return;
            }

            // Uses a fixed 500 ms interval, separate from the server seep interval.
            particleTickListenerId = RegisterGameTickListener(OnClientParticleTick, 500);
        }

        private void StopDrippingParticles()
        {
            // Returning when not seeping keeps the listener from being unregistered twice.
            // Clearing the flag allows a later sync with isSeeping true to start particles again.
            if (!isSeeping)
            {
                return;
            }

            isSeeping = false;
            if (particleTickListenerId != 0)
            {
                UnregisterGameTickListener(particleTickListenerId);
            }
        }

        private void OnClientParticleTick(float dt)
        {
            if (Api.Side != EnumAppSide.Client)
            {
                return;
            }

            // While TargetWaterPos has not yet synced, it is null and counts as blocked, so
            // particles stop until a start transition happens again.
            if (IsTargetBlocked())
            {
                StopDrippingParticles();
                return;
            }

            ICoreClientAPI clientApi = Api as ICoreClientAPI;
            Random rng = Api.World.Rand;

            Vec3d offset = GetOffsetTowardTargetFace();

            // About a 30% chance per 500 ms tick of a burst of 9 particles, which averages roughly
            // 5.4 particles per second.
            if (rng.NextDouble() < 0.3f)
            {
                for (int i = 0; i < 9; i++)
                {
                    // X and Z spread up to ±0.25 around the face offset, and Y falls between 0.2
                    // and 0.8 above the block base.
                    double px = Pos.X + offset.X + (rng.NextDouble() - 0.5) * 0.5;
                    double py = Pos.Y + 0.2 + rng.NextDouble() * 0.6;
                    double pz = Pos.Z + offset.Z + (rng.NextDouble() - 0.5) * 0.5;
                    SpawnDrippingParticle(clientApi, px, py, pz);
                }
            }
        }

        /// <summary>
        /// Offsets the particle spawn point toward the face of the water block the target is on.
        /// Leaves Y unchanged; particles use PosOffset jitter for a small random spread within the face.
        /// </summary>
        private Vec3d GetOffsetTowardTargetFace()
        {
            var defaultOffset = new Vec3d(0.5, 0, 0.5);
            if (TargetWaterPos == null)
            {
                return defaultOffset;
            }

            // Only horizontal direction is compared, and X wins over Z. Example: a target one
            // block east gives dx = 1 and returns (0.9, 0, 0.5), near the east face.
            int dx = TargetWaterPos.X - Pos.X;
            int dz = TargetWaterPos.Z - Pos.Z;

            if (dx > 0) return new Vec3d(0.9, 0, 0.5);
            if (dx < 0) return new Vec3d(0.1, 0, 0.5);
            if (dz > 0) return new Vec3d(0.5, 0, 0.9);
            if (dz < 0) return new Vec3d(0.5, 0, 0.1);

            return defaultOffset;
        }

        private static void SpawnDrippingParticle(ICoreClientAPI clientApi, double x, double y, double z)
        {
            float blueVariation = 110f;
            var blueColor = NatFloat.createUniform(blueVariation, 0f);
            var saturationColor = NatFloat.createUniform(65f, 25f);
            var brightnessColor = NatFloat.createUniform(215f, 15f);
            var opacity = NatFloat.createUniform(120f, 20f);

            // HsvaColor lists hue, saturation, brightness and alpha in that order. Each uniform
            // value is an average with a spread.
            var props = new AdvancedParticleProperties
            {
                HsvaColor = new NatFloat[] { blueColor, saturationColor, brightnessColor, opacity },
                GravityEffect = NatFloat.createUniform(0.5f, 0.15f),
                LifeLength = NatFloat.createUniform(1.5f, 0.5f),
                Velocity = new NatFloat[]
                {
                    NatFloat.createUniform(0f, 0.1f),
                    NatFloat.createUniform(0.003f, 0.025f),
                    NatFloat.createUniform(0f, 0.15f)
                },
                Size = NatFloat.createUniform(0.24f, 0.16f),
                Quantity = NatFloat.createUniform(1f, 0f),
                SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, 0.5f),
                OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -100f),
                ParticleModel = EnumParticleModel.Quad,
                SwimOnLiquid = true
            };

            // basePos is set in place rather than replaced.
            var pos = props.basePos;
            pos.Set(x, y, z);

            props.PosOffset = new NatFloat[]
            {
                NatFloat.createUniform(0f, 0.05f),
                NatFloat.createUniform(0f, 0.05f),
                NatFloat.createUniform(0f, 0.05f)
            };

            clientApi.World.SpawnParticles(props);
        }

        // --- Cleanup ---

        public void CleanupAndRemove()
        {
            // Repeated calls are harmless, because only the first one unregisters the listener and
            // removes the entity.
            if (isCleanedUp)
            {
                return;
            }
            isCleanedUp = true;

            if (tickListenerId != 0)
            {
                UnregisterGameTickListener(tickListenerId);
            }
            isSeeping = false;
            // Marks the entity dirty with isSeeping false before removal, so clients see the stop.
            MarkDirty(true);
            Api.World.BlockAccessor.RemoveBlockEntity(Pos);
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            // Only the client particle listener is stopped here; the server seep listener is
            // unregistered only in CleanupAndRemove.
            if (Api?.Side == EnumAppSide.Client)
            {
                StopDrippingParticles();
            }
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            if (Api?.Side == EnumAppSide.Client)
            {
                StopDrippingParticles();
            }
        }

        // --- Serialization ---

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetBool("isSeeping", isSeeping);
            // DateTime is stored as its tick count and rebuilt with new DateTime(ticks) on load.
            tree.SetLong("startTime", startTime.Ticks);
            // If there is no target, no coordinates are written, and on load the current
            // TargetWaterPos is kept.
            if (TargetWaterPos != null)
            {
                tree.SetInt("targetX", TargetWaterPos.X);
                tree.SetInt("targetY", TargetWaterPos.Y);
                tree.SetInt("targetZ", TargetWaterPos.Z);
            }
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // The previous value is kept so client updates can react only to changes in the
            // seeping state.
            var previouslySeeping = isSeeping;
            isSeeping = tree.GetBool("isSeeping");
            startTime = new DateTime(tree.GetLong("startTime"));
            if (tree.HasAttribute("targetX"))
            {
                TargetWaterPos = new BlockPos(
                    tree.GetInt("targetX"),
                    tree.GetInt("targetY"),
                    tree.GetInt("targetZ")
                );
            }

            // Api is null during the initial load, so this runs only for later client updates;
            // Initialize handles the first start.
            if (Api?.Side == EnumAppSide.Client)
            {
                if (previouslySeeping && !isSeeping)
                {
                    StopDrippingParticles();
                }
                else if (isSeeping && !previouslySeeping)
                {
                    StartDrippingParticles();
                }
            }
        }
    }
}
