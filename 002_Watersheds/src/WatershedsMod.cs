/*
 * Sets up the mod when the game loads it. A module initializer first installs an assembly resolver
 * so that libraries shipped beside the mod's DLL can load. On both sides, Start registers the
 * block classes, detects optional terrain mods by type name, applies the Harmony patches and turns
 * on compatibility hooks. StartServerSide then builds the config, the SQLite database, the
 * work-unit config lock-in, the thread limiter, the terrain sampler, the watershed generation, the
 * commands and the groundwater hooks, in that order. StartClientSide handles well pulley animation
 * packets. Dispose undoes the events, patches and static state so the next world load starts
 * fresh.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using HarmonyLib;
using System.Threading;
using Vintagestory.ServerMods;
using Vintagestory.GameContent;
using Watersheds.WorldGen;
using Watersheds.GUI;
using Watersheds.WorldGen.Terrain;
using static Watersheds.WorldGen.Mapping;
using Watersheds.WorldGen.GenMapsReplacement;
using Watersheds.WorldGen.StreamSystems.StreamMapping;
using Watersheds.WorldGen.Storage;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
using Watersheds.Commands;
using Watersheds.Config;
using Watersheds.Profiling;
using Vintagestory.API.Common.Entities;
using System.Runtime.CompilerServices;
using Watersheds.Patches;

namespace Watersheds
{
    /// <summary>
    /// Runs before the mod's own dependencies are needed, and resolves them in two steps: first an
    /// assembly already loaded in the domain, then a DLL file in the mod's folder.
    /// </summary>
    internal static class AssemblyResolver
    {
        /// <summary>
        /// Folder holding this mod's assembly, captured once at module initialization; the null
        /// check in ResolveAssembly guards the case where no folder could be derived.
        /// </summary>
        private static string _modDirectory;

        /// <summary>
        /// A module initializer runs once when this assembly loads, before any of its types are
        /// used, so the handler is in place before any type asks for a dependency.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            _modDirectory = Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location);
            // AssemblyResolve is raised only after the runtime's normal probing fails, so this
            // handler only sees assemblies the runtime could not find itself.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            // Parsing the full display name gives the simple name; the version and public key
            // token are ignored by the comparison below.
            AssemblyName requestedAssembly = new AssemblyName(args.Name);
            Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();

            // Reuses an already-loaded assembly whose simple name matches, ignoring case and
            // version, so a second copy of a shared library is not loaded into the domain.
            for (int i = 0; i < loadedAssemblies.Length; i++)
            {
                if (string.Equals(loadedAssemblies[i].GetName().Name, requestedAssembly.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return loadedAssemblies[i];
                }
            }

            if (_modDirectory != null)
            {
                string candidatePath = Path.Combine(_modDirectory, requestedAssembly.Name + ".dll");
                if (File.Exists(candidatePath))
                {
                    return Assembly.LoadFrom(candidatePath);
                }
            }

            // Returning null hands the failure back to the runtime, which then raises its usual
            // load error.
            return null;
        }
    }

    /// <summary>
    /// Entry ModSystem for both sides; its static flags and Instance are read by other code to
    /// learn which integrations are active and how many threads generation may use.
    /// </summary>
    public class WatershedsMod : ModSystem
    {
        /// <summary>
        /// The version of the Watersheds mod.
        /// </summary>
        public static string ModVersion { get; private set; } = "";
        // Harmony instance to handle runtime patching.
        private Harmony harmony;
        // Reference to game's API methods.
        public ICoreAPI api;
        // Reference to the server API methods.
        public ICoreServerAPI serverAPI;
        // Reference to game's client API methods.
        public ICoreClientAPI clientAPI;
        // Handles the generation of the entire watershed network.
        public WatershedGeneration watershedGeneration;
        // The Vintage Story map generation system replacement, that is redirected to use watershed and river generation.
        public WatershedsGenMaps watershedsGenMaps;
        // The Vintage Story terrain generation system replacement, that is redirected to the watershed and terrain generation.
        public WatershedsGenTerra watershedsGenTerra;
        /// <summary>
        /// Built in StartServerSide from watershedsGenTerra and passed into WatershedGeneration; it
        /// stays null on the client.
        /// </summary>
        public GenTerraSampler terrainSampler;
        // The sqlite db that stores watershed data.
        WatershedChunkDatabase watershedChunkDatabase;
        // GUI
        public WorkUnitVisualizationWindow workUnitVisualizationWindow;
        public LargeChunkVisualizationWindow largeChunkVisualizationWindow;
        public MassiveChunkVisualizationWindow massiveChunkVisualizationWindow;
        // For logging to the startup log how long it took for the first Small chunk to load in.
        Stopwatch startupToFirstChunkTimer;
        // Whether the groundwater block placement handler is hooked up.
        private bool _didPlaceBlockHandlerRegistered;

        /// <summary>
        /// Singleton instance of the mod.
        /// </summary>
        public static WatershedsMod Instance { get; set; } = null;

        /// <summary>
        /// Semaphore that limits the max concurrent WorkUnit and Child Chunk generation.
        /// </summary>
        public static SemaphoreSlim ThreadLimiter { get; private set; }

        /// <summary>
        /// The max number of threads Watersheds parallel processing can safely run
        /// concurrently.
        /// </summary>
        public static int MaxThreads { get; set; }

        /// <summary>
        /// Gets the sea level value from the game API. Returns 0 if not available.
        /// </summary>
        public static int SeaLevel => Instance?.api?.World?.SeaLevel ?? 0;

        /// <summary>
        /// Gets whether Terra Prety is currently loaded
        /// </summary>
        public static bool IsTerraPretyLoaded { get; private set; } = false;

        /// <summary>
        /// Gets whether Terra Prety's rivers generator is going to run.
        /// </summary>
        public static bool IsTerraPretyRiversGen { get; private set; } = false;

        /// <summary>
        /// Gets whether the sea level rise effect is disabled, which is the case when Terra Prety is loaded.
        /// </summary>
        public static bool IsSeaLevelRiseEffectDisabled => IsTerraPretyLoaded;

        /// <summary>
        /// Gets whether The Rivers is currently loaded.
        /// </summary>
        public static bool IsRiversLoaded { get; private set; } = false;

        /// <summary>
        /// Gets whether Realistic Biome Generation is loaded.
        /// </summary>
        public static bool IsRealisticBiomeGenerationLoaded { get; private set; } = false;

        /// <summary>
        /// Gets whether Wilderlands Custom Sea Level is detected and active.
        /// </summary>
        public static bool IsWilderlandsSeaLevelLoaded { get; private set; } = false;

        /// <summary>
        /// Gets whether the Biomes mod is loaded.
        /// </summary>
        public static bool IsBiomesLoaded { get; private set; } = false;

        /// <summary>
        /// Gets the landforms generator instance. On the server side, this is the actual 
        /// LandformsMapGenerator instance being used for world generation hooks.
        /// </summary>
        public MapLayerBase LandformsGenerator => watershedsGenMaps?.landformsGen;

        /// <summary>
        /// Gets the terrain upheavel generator instance for UnderWaterUpheavalTerrainGenerator.
        /// </summary>
        public MapLayerBase TerrainUpheavalGenerator => watershedsGenMaps?.upheavelGen;

        /// <summary>
        /// Gets the ocean depth generator instance for OceanMapGenerator.
        /// </summary>
        public MapLayerBase OceanDepthGenerator => watershedsGenMaps?.oceanGen;

        /// <summary>
        /// Gets the coastal effects generator instance for CoastalMapGenerator.
        /// </summary>
        public MapLayerBase CoastalGenerator => watershedsGenMaps?.coastalGen;

        /// <summary>
        /// Gets the terrain climate generator instance for TerrainClimateMapGen.
        /// </summary>
        public MapLayerBase ClimateZoneGenerator => watershedsGenMaps?.climateGen;

        /// <summary>
        /// Zero places this system among the first to start, so its patches and compatibility flags
        /// exist before systems with a higher order run their Start.
        /// </summary>
        public override double ExecuteOrder() => 0.0;

        /// <summary>
        /// Constructor that sets up the singleton instance.
        /// </summary>
        public WatershedsMod ()
        {
            // Only the first constructed instance becomes the singleton; Dispose clears Instance
            // only when it still points to the instance being disposed.
            if (Instance == null)
            {
                Instance = this;
            }
        }

        /// <summary>
        /// Determines whether the mod should load based on the provided environment.
        /// Let's go for both sides!
        /// </summary>
        /// <param name="side"></param>
        /// <returns></returns>
        public override bool ShouldLoad(EnumAppSide side)
        {
            // Loading on both sides lets Start run everywhere, while StartServerSide and
            // StartClientSide each run only on their own side.
            return true;
        }

        /// <summary>
        /// Called when the mod starts up. Sets up the base files for runtime patching and our API anchors.
        /// </summary>
        /// <param name="api"></param>
        public override void Start(ICoreAPI api)
        {
            // Kept for later use by StartServerSide, StartClientSide and the static SeaLevel
            // property.
            this.api = api ?? throw new ArgumentNullException(nameof(api));

            // Falls back to an empty string when mod info is unavailable.
            ModVersion = base.Mod?.Info?.Version ?? "";

            api.Logger.Event("WatershedsMod: Setting up the watershed model.");

            api.Logger.Event("WatershedsMod: We may cause a harmless landform error here while Watersheds gets attached to the vintage story code.");

            harmony = new Harmony("WatershedsMod") ?? throw new InvalidOperationException("Failed to create Harmony instance");

            // Registering in Start, which runs on both sides, lets client and server map the same
            // class names; asset definitions pick these classes by the string keys.
            RegisterBlockAndEntityClasses(api);
            // Must precede the compatibility initializers below, which return early when their
            // flag is false.
            DetectInstalledCompatibilityMods();

            // This is a global harmony patch, which should work fine with other terrain generation mods
            harmony.PatchAll();

            // Receives the same Harmony instance, so any patches it applies are removed by
            // UnpatchAll in Dispose along with the rest.
            WorldgenPauseCoordination.TryPatch(harmony, api.Logger);
            // Each initializer clears its own flag when setup fails, so later checks such as
            // IsRiversLoaded in StartServerSide see only integrations that actually hooked in.
            InitializeRiversCompatibility(api);
            InitializeRealisticBiomeGenerationCompatibility(api);

            if (api.Side == EnumAppSide.Server)
            {
                // The client registers the same channel name and message type in StartClientSide;
                // if name or type differ between the sides, packets are not delivered.
                RegisterWellPulleyAnimationChannel((api as ICoreServerAPI).Network);
            }
        }

        /// <summary>
        /// Registers block and entity types with the API.
        /// </summary>
        /// <param name="api"></param>
        private static void RegisterBlockAndEntityClasses(ICoreAPI api)
        {
            // The string names are the keys that asset definitions use to bind these classes;
            // renaming one unbinds every asset that refers to it.
            api.RegisterBlockClass("BlockWellPulley", typeof(Blocks.BlockWellPulley));
            api.RegisterBlockEntityClass("StreamWater", typeof(BlockEntities.BlockEntityStreamWater));
            api.RegisterBlockEntityClass("WellPulley", typeof(BlockEntities.BlockEntityWellPulley));
            api.RegisterBlockEntityClass("BlockEntityGroundwater", typeof(Groundwater.BlockEntityGroundwater));
            api.RegisterBlockEntityBehaviorClass("Watersheds.BlockEntities.BEBehaviorPulley", typeof(BlockEntities.BEBehaviorPulley));
        }

        /// <summary>
        /// Detects whether optional mods Watersheds can integrate with are loaded.
        /// </summary>
        private static void DetectInstalledCompatibilityMods()
        {
            // AccessTools.TypeByName looks a type up by name among loaded assemblies, so detection
            // needs no compile-time reference to the other mods. The rivers-generator flag needs
            // both the base type and the CoastMap type.
            IsTerraPretyLoaded = AccessTools.TypeByName("TerraPrety.LandformHeights.LandformHeightNoise") != null;
            IsTerraPretyRiversGen = IsTerraPretyLoaded && AccessTools.TypeByName("TerraPrety.Rivers.CoastMap") != null;
            IsRiversLoaded = AccessTools.TypeByName("Rivers.RiversApi") != null;
            IsRealisticBiomeGenerationLoaded = AccessTools.TypeByName("RealisticBiomeGeneration.RealisticBiomeGenerationModSystem") != null;
            IsWilderlandsSeaLevelLoaded = AccessTools.TypeByName("WilderlandsCustomSeaLevel.WilderlandsCustomSeaLevelMod") != null;
            IsBiomesLoaded = AccessTools.TypeByName("Biomes.BiomesModSystem") != null;
        }

        /// <summary>
        /// Enables the The Rivers integration when Rivers is loaded.
        /// </summary>
        private void InitializeRiversCompatibility(ICoreAPI api)
        {
            // Skips setup entirely when the mod was not detected.
            if (!IsRiversLoaded)
            {
                return;
            }

            // On success IsRiversLoaded stays true; on failure it is cleared below, so the
            // server-side event registration is skipped.
            if (RiversCompatibility.Initialize(harmony))
            {
                api.Logger.Event("WatershedsMod: Combining Rivers mod with Watersheds.");
                return;
            }

            IsRiversLoaded = false;
            api.Logger.Warning("WatershedsMod: Rivers mod detected but the compatability failed.");
        }

        /// <summary>
        /// Enables Realistic Biome Generation integration when that mod is loaded.
        /// </summary>
        private void InitializeRealisticBiomeGenerationCompatibility(ICoreAPI api)
        {
            // Same pattern as the rivers setup: detect, try to hook, and clear the flag on
            // failure.
            if (!IsRealisticBiomeGenerationLoaded)
            {
                return;
            }

            if (RealisticBiomeGenerationCompatibility.Initialize(harmony))
            {
                api.Logger.Event("WatershedsMod: Hooking Watersheds into Realistic Biome Generation.");
                return;
            }

            IsRealisticBiomeGenerationLoaded = false;
            api.Logger.Warning("WatershedsMod: Realistic Biome Generation detected but the compatability failed.");
        }

        /// <summary>
        /// Registers the channel used to sync well pulley animation between server and clients.
        /// Must be called during mod startup on the side that will operate the pulley entity.
        /// </summary>
        private static void RegisterWellPulleyAnimationChannel(IServerNetworkAPI network)
        {
            // Channel name and packet type must match the client-side registration in
            // StartClientSide.
            network
                .RegisterChannel("wellpulleyanim")
                .RegisterMessageType<Network.WellPulleyAnimPacket>();
        }

        /// <summary>
        /// Starts the server side of Watersheds, where the world and terrain generation are setup.
        /// </summary>
        /// <param name="serverAPI"></param>
        public override void StartServerSide(ICoreServerAPI serverAPI)
        {
            // Throws at once rather than failing later inside generation setup.
            this.serverAPI = serverAPI ?? throw new ArgumentNullException(nameof(serverAPI));

            PartiallyLitChunkFixPatch.Initialize(serverAPI);

            // Created for its constructor's effects; the reference is not kept here.
            _ = new Config.WatershedsConfigAccess(api);

            // Get reference to watershed mapping replacement for the game.
            watershedsGenMaps = serverAPI.ModLoader.GetModSystem<WatershedsGenMaps>(true) ?? throw new InvalidOperationException("Failed to get WatershedsGenMaps");

            // Get reference to watershed terrain generation replacement for the game.
            watershedsGenTerra = serverAPI.ModLoader.GetModSystem<WatershedsGenTerra>(true) ?? throw new InvalidOperationException("Failed to get WatershedsGenTerra");

            // Hook to callback that is triggered when game attempts to spawn an entity, so we can prevent non-fish from spawning in streams. Burning non-fish cause fires to spread.
            serverAPI.Event.OnTrySpawnEntity += PreventNonFishStreamSpawnPatch.OnTrySpawnEntity;

            // Registers events only when Start's initialization succeeded, since a failed setup
            // already cleared the flag.
            if (IsRiversLoaded)
            {
                RiversCompatibility.RegisterEvents(serverAPI);
            }

            // Biomes integration is set up only here on the server; && short-circuits, so
            // Initialize runs only when the mod was detected, and failure clears the flag.
            if (IsBiomesLoaded && !BiomesCompatibility.Initialize(serverAPI))
            {
                IsBiomesLoaded = false;
            }

            // Create the chunk gen state with the folder path from API
            watershedChunkDatabase = new WatershedChunkDatabase(api, "WatershedsDatabase.sqlite");

            // Pin freshly created maps to the configuration used for their generated data.
            // Existing maps with matching identities continue loading normally.
            if (!WorkUnitConfigLockIn.ApplyToWorld(serverAPI, watershedChunkDatabase.ValidateOrStoreWorkUnitConfig()))
            {
                // A world-identity mismatch is fatal; shut down before WFG can start.
                serverAPI.Server.ShutDown();
                // Returning here leaves MaxThreads, ThreadLimiter, terrainSampler and
                // watershedGeneration unset; Dispose null-checks each of the fields it releases.
                return;
            }

            // Singleplayer uses every hardware thread except two for the game, capped for
            // Watersheds' memory pressure. Dedicated servers instead use at most four total threads.
            MaxThreads = CalculateGenerationThreadBudget(serverAPI);
            // Initial and maximum count are both MaxThreads, so at most that many holders run at
            // once across all generation work that shares this static semaphore.
            ThreadLimiter = new SemaphoreSlim(MaxThreads, MaxThreads);

            // Routes warnings about non-finite meander points to the server log.
            Watersheds.WorldGen.StreamSystems.StreamMapping.Meandering.MeanderingAlgorithm.NonFinitePointLogger = 
                serverAPI.Logger.Warning;

            // Create a samplified terrain heightmap generator that can generate height maps at a variable resolution.
            terrainSampler = new GenTerraSampler(serverAPI, watershedsGenTerra);

            // Log time from when the sever has initiated, to the time it takes for the first Small chunk to be loaded in.
            startupToFirstChunkTimer = Stopwatch.StartNew();

            // Create a watershed generation instance that handles the entire creation of the watershed network and populating the Chunk Gen State.
            watershedGeneration = new WatershedGeneration(serverAPI, watershedsGenTerra, startupToFirstChunkTimer, watershedChunkDatabase, terrainSampler);

            // Register /ws debug commands for inspecting watershed map state.
            WatershedsModCommands commands = new WatershedsModCommands(api, this);
            // Passes this instance so the commands can reach its generation state.
            commands.RegisterCommands();

            // When disabled, _didPlaceBlockHandlerRegistered stays false and Dispose skips the
            // unsubscribe.
            if (WatershedsConfigAccess.GROUNDWATER_ENABLED)
            {
                RegisterGroundwaterDetection(serverAPI);
            }
        }

        /// <summary>
        /// Result is always at least 1 in singleplayer and at most 10; hosted servers get at most
        /// 4.
        /// </summary>
        private static int CalculateGenerationThreadBudget(ICoreServerAPI serverAPI)
        {
            if (!serverAPI.Server.Config.HostedMode)
            {
                // Singleplayer example: 16 processors give 16 - 2 = 14, clamped to 10; 2
                // processors give 0, clamped to 1.
                return Math.Clamp(Environment.ProcessorCount - 2, 1, 10);
            }

            // Hosted example: 16 processors give min(16, 4) = 4; 2 processors give 2.
            return Math.Min(Environment.ProcessorCount, 4);
        }

        /// <summary>
        /// Starts the client side code, registering the well pulley animation handler.
        /// </summary>
        /// <param name="clientAPI"></param>
        public override void StartClientSide (ICoreClientAPI clientAPI)
        {
            // Client side builds no generation state; it only keeps the API and listens for pulley
            // packets.
            this.clientAPI = clientAPI;
            // Uses the api stored in Start, so Start must have run first.
            _ = new Config.WatershedsConfigAccess(api);

            // Register client handler for well pulley animation packets from server
            IClientNetworkChannel pulleyChannel = clientAPI.Network
                .RegisterChannel("wellpulleyanim")
                .RegisterMessageType<Network.WellPulleyAnimPacket>();

            // The packet is dropped when no pulley block entity is at its position, for example
            // when that chunk is not loaded on this client.
            pulleyChannel.SetMessageHandler<Network.WellPulleyAnimPacket>(packet =>
            {
                BlockEntities.BlockEntityWellPulley entity = clientAPI.World.BlockAccessor.GetBlockEntity(packet.GetBlockPos()) 
                    as BlockEntities.BlockEntityWellPulley;
                entity?.OnAnimationPacket(packet);
            });
        }

        /// <summary>
        /// Registers behavior on all groundwater-validation block types so the
        /// block-break cleanup runs immediately when a validation block is removed,
        /// rather than waiting for the next load-time scan.
        /// </summary>
        private void RegisterGroundwaterDetection(ICoreServerAPI api)
        {
            // Add behavior to all block classes that could be used as 
            // validation blocks, at registration time, before world data loads.
            foreach (Block block in api.World.Blocks)
            {
                // Only blocks accepted by IsValidGroundwaterBlock get the detector; Append builds
                // a new array with the detector placed after any existing behaviors.
                if (Groundwater.GroundwaterStructure.IsValidGroundwaterBlock(block))
                {
                    block.BlockBehaviors = block.BlockBehaviors
                        .Append(new Groundwater.BlockBehaviorGroundwaterDetector(block))
                        .ToArray();
                }
            }

            // The flag records the subscription so Dispose unsubscribes only a handler that was
            // actually added.
            api.Event.DidPlaceBlock += OnDidPlaceBlockForGroundwater;
            _didPlaceBlockHandlerRegistered = true;
        }

        /// <summary>
        /// When a player places a block, removes any neighbouring groundwater block entity whose
        /// target water position is the placed position.
        /// </summary>
        private void OnDidPlaceBlockForGroundwater(
            IServerPlayer byPlayer,
            int oldBlockId,
            BlockSelection blockSel,
            ItemStack byItemStack)
        {
            ICoreServerAPI api = serverAPI;

            // Returns early when the server API is gone or the selection carries no position.
            if (api == null || blockSel?.Position == null)
            {
                return;
            }

            BlockPos placedPos = blockSel.Position;

            // Checks each position from GetAdjacentPositions; neighbours whose groundwater entity
            // targets a different position are left alone.
            foreach (BlockPos neighborPos in Groundwater.GroundwaterStructure.GetAdjacentPositions(placedPos))
            {
                if (api.World.BlockAccessor.GetBlockEntity(neighborPos) is Groundwater.BlockEntityGroundwater groundwaterEntity && TargetsPosition(groundwaterEntity, placedPos))
                {
                    groundwaterEntity.CleanupAndRemove();
                }
            }
        }

        /// <summary>
        /// Compares X, Y and Z one by one; a null target never matches.
        /// </summary>
        private static bool TargetsPosition(Groundwater.BlockEntityGroundwater groundwaterEntity, BlockPos placedPos)
        {
            BlockPos target = groundwaterEntity.TargetWaterPos;

            return target != null &&
                target.X == placedPos.X &&
                target.Y == placedPos.Y &&
                target.Z == placedPos.Z;
        }

        /// <summary>
        /// Called when the mod is being disposed.
        /// </summary>
        public override void Dispose()
        {
            // Teardown order: event hooks, Harmony patches, generation, semaphore, static caches
            // and guards, SQLite pools, profilers, then references. Any exception is logged and
            // rethrown.
            try
            {
                // Clear singleton instance
                if (Instance == this)
                {
                    // Clears the singleton so the next load's constructor can claim it.
                    Instance = null;
                }

                // Unregister event hooks
                if (serverAPI?.Event != null)
                {
                    // Removing the handler avoids calls into this instance after disposal.
                    serverAPI.Event.OnTrySpawnEntity -= PreventNonFishStreamSpawnPatch.OnTrySpawnEntity;

                    if (_didPlaceBlockHandlerRegistered)
                    {
                        serverAPI.Event.DidPlaceBlock -= OnDidPlaceBlockForGroundwater;
                        _didPlaceBlockHandlerRegistered = false;
                    }
                }

                // Unpatch Harmony patches
                if (harmony != null)
                {
                    // Removes only patches registered under the "WatershedsMod" owner id, leaving
                    // other mods' patches in place.
                    harmony.UnpatchAll("WatershedsMod");
                    harmony = null;
                }

                // Dispose database connection (removes handle but DB persists for next load)
                // Note: Don't call DisposeDatabase() as that would delete all world state
                watershedChunkDatabase = null;

                // Dispose watershed generation system
                if (watershedGeneration != null)
                {
                    // Generation is torn down before the shared semaphore below is disposed.
                    watershedGeneration.Dispose();
                    watershedGeneration = null;
                }

                // Dispose thread limiter semaphore
                if (ThreadLimiter != null)
                {
                    // Nulling the static lets StartServerSide create a fresh limiter on the next
                    // load.
                    ThreadLimiter.Dispose();
                    ThreadLimiter = null;
                }

                // Reset statics that would otherwise carry over to the next world load.
                DisposeStaticStateSurvivingWorldTransitions();
                // Resets compatibility and load guards so the next world re-runs their one-time
                // setup.
                ResetHarmonyPatchGuards();

                // Release connection pool so next load gets a fresh startup (no pooled connection from this instance)
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

                // Clears profiling totals so figures from one world are not added to the next.
                ResetProfilingAccumulators();

                // Clear references
                watershedsGenMaps = null;
                watershedsGenTerra = null;
                api = null;
                serverAPI = null;
                clientAPI = null;

                // Suppress finalizer to prevent double-dispose
                GC.SuppressFinalize(this);

                // Base disposal runs last, after all fields are released.
                base.Dispose();
            }
            catch (Exception ex)
            {
                // api may already be null at this point, in which case nothing is logged; throw;
                // keeps the original stack trace.
                api?.Logger.Error("Error during WatershedsMod disposal: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Statics outlive a single world, so each cache and lock is cleared here to keep one
        /// world's config and data out of the next.
        /// </summary>
        private static void DisposeStaticStateSurvivingWorldTransitions()
        {
            WatershedsConfigAccess.Instance = null;
            WorkUnitConfigLockIn.Reset();
            WorkUnitConfigLock.Clear();
            ThreadSafeRegionCache.Dispose();
            PartiallyLitChunkFixPatch.Dispose();
            TerrainGenerationLib.DisposeContextCache();
            WatershedsFairWarpNoise.ClearCache();
        }

        /// <summary>
        /// Each guard tracks one-time patch or hook state that must re-arm for the next load.
        /// </summary>
        private static void ResetHarmonyPatchGuards()
        {
            NoiseLandformsLoadGuard.Reset();
            TerraPretyLoadLandformsGuard.Reset();
            TerraPretyConstructorGuard.Reset();
            TerraPretyThreadSafeState.Reset();
            TerraPretyCoastField.Reset();
            TerraPretyCoastMapBridge.Reset();
            RiversCompatibility.Reset();
            RealisticBiomeGenerationCompatibility.Reset();
            BiomesCompatibility.Reset();
        }

        /// <summary>
        /// Static profilers add up across work, so they are zeroed on unload.
        /// </summary>
        private static void ResetProfilingAccumulators()
        {
            GlobalWorkCoordinatorProfiler.Reset();
            GlobalWorkUnitProfiler.Reset();
            GlobalTerrainSampleProfiler.Reset();
            GCAllocationProfiler.Reset();
        }
    }
}
