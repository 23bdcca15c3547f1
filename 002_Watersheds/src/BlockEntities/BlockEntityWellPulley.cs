/*
 * Runs a well pulley that holds one small open bucket and drives a lower, fill and raise cycle
 * down the shaft below it. The server owns the cycle: interaction calls start and continue it, a
 * 50 ms ticker moves a 0..1 depth factor, and every state change is broadcast as a snapshot
 * packet. Clients apply those snapshots in OnAnimationPacket and predict the motion with a 16 ms
 * ticker, rebuilding the bucket and hanging rope meshes that OnTesselation draws. A downward scan
 * sets the travel depth and the kind of water, and the bucket fills only when the lowering reaches
 * the bottom.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Watersheds.BlockEntities
{
    /// <summary>
    /// Well Pulley Block Entity.
    ///
    /// Responsibilities:
    /// - Track attached rope state through the Pulley behavior.
    /// - Render the visible rope and attached bucket.
    /// - Author and sync bucket animation state from server to clients.
    /// - Predict lowering/raising locally between authoritative packets.
    /// - Detect delayed water blocks while the bucket descends.
    /// - Fill the attached bucket only when the delayed descent reaches water.
    /// </summary>
    public partial class BlockEntityWellPulley : BlockEntity, ITexPositionSource
    {
        /// <summary>
        /// Set only on the client in Initialize and null on the server; the mesh and hint methods
        /// return early when it is null, so that work stays client-side.
        /// </summary>
        private ICoreClientAPI capi;
        /// <summary>
        /// Spooled rope drawn on the pulley itself. OnTesselation builds it lazily while a rope is
        /// attached and sets it back to null when none is, so it is rebuilt after a reattach.
        /// </summary>
        private MeshData ropeMesh;
        /// <summary>
        /// Bucket mesh with the current depth offset baked into its vertices, which is why it is
        /// regenerated on every client animation tick.
        /// </summary>
        private MeshData bucketMesh;
        /// <summary>
        /// Rope hanging from the pulley down to the bucket. It is rebuilt with bucketMesh so its
        /// lower end follows the bucket, and it is null whenever there is no rope or no bucket.
        /// </summary>
        private MeshData bucketRopeMesh;
        /// <summary>
        /// Texture source of the pulley block. The indexer below forwards to it, so shapes
        /// tesselated with this entity as their source use the block's textures.
        /// </summary>
        private ITexPositionSource blockTexPosSource;

        // Inventory with a single bucket slot.
        private InventoryGeneric inventory;

        // Monitors pulley attachment state without polling the behavior every frame.
        private bool lastKnownRopeState = false;
        /// <summary>
        /// Id of the rope poll listener, 0 when none runs; StartRopeMonitoring checks it so it
        /// never registers twice.
        /// </summary>
        private long checkRopeListenerId;

        // Number of visible rope segments to the first solid block underneath the pulley.
        private int wellDepth;

        // Bucket animation state
        private float currentBucketDepthFactor;   // 0 = at pulley, 1 = at well bottom
        /// <summary>
        /// Id of the server animation ticker, 0 when stopped; the start and stop helpers check it
        /// so repeated starts never stack listeners.
        /// </summary>
        private long animationTickListenerId;
        /// <summary>
        /// Id of the client prediction ticker, 0 when stopped; BeginClientAnimationForState also
        /// reads it to tell whether a local lowering prediction is already running.
        /// </summary>
        private long clientAnimationTickListenerId;
        /// <summary>
        /// Server-side flag that stays true while the player keeps interacting during Raising.
        /// TickServerRaising pauses the bucket once it turns false, and clients only learn it from
        /// packets.
        /// </summary>
        private bool isHoldingInteract = false;
        private bool isCurrentlyInteracting;  // Whether the current dig cycle is still active
        private bool hasCompletedCycle;       // Whether the current dig cycle has completed

        // Pulley creak sound debounce
        private long lastPulleySoundTime;

        // Water type of the first non-well block below this pulley.
        // This decides whether water in the bucket should be normal or saltwater.
        private bool isFirstWaterSaltwater;

        // True when the first water block at or above the bottom is a placed well water source.
        // In that case, the filled bucket receives a hydrateordiedrate wellwaterportion stack.
        private bool isHydrateOrDiedrateWater;
        /// <summary>
        /// Portion item code built from the block path when the first water found is a wellwater
        /// block; it is read only while isHydrateOrDiedrateWater is true.
        /// </summary>
        private string hydrateOrDiedrateWaterPortionCode = "";

        // Top block depth among the first water block and the floor block below it.
        // This is intentionally delayed: when backfilling, the well only counts as filled after the bucket
        // reaches this cell rather than until the floor below it.
        private int firstWaterBlockDepth = -1;

        // This flag prevents a held click from instantly lowering immediately after raising completes.
        // The player must release the button before a new cycle can begin.
        public bool HasReleasedInteractSinceStart { get; private set; } = true;
        /// <summary>
        /// Client-side guard so the splash plays at most once per lowering; it is cleared whenever
        /// a new lowering begins.
        /// </summary>
        private bool hasPlayedSplashSound;
        /// <summary>
        /// Clamp limit for client prediction: 1 while lowering, 0 while raising, or the server's
        /// snapshot position when paused, so prediction never moves past where the server stops.
        /// </summary>
        private float animationTargetDepthFactor;

        // Server-side constants
        private const float ROPE_PULLEY_Y_OFFSET = 0.5315f;  // Y where rope connects to pulley (on spooled rope tip)
        /// <summary>
        /// With the bucket raised, at offset -0.3, the rope's lower end sits at -0.3 + 0.75 = 0.45,
        /// a little below the pulley attach point at 0.5315.
        /// </summary>
        private const float ROPE_TO_BUCKET_TOP = 0.75f;      // Rope extends from bucket top up to pulley axle (height of rope+hook in bucket coords)
        private const float BUCKET_RAISED_Y_OFFSET = -0.3f;  // Y offset for bucket when raised
        /// <summary>
        /// Subtracted from wellDepth to get the travel distance; a depth of 6 gives 5.5 blocks of
        /// travel.
        /// </summary>
        private const float BUCKET_BOTTOM_CLEARANCE = 0.5f;  // Distance to keep above well bottom
        private const float FALLBACK_TRAVEL_DISTANCE = 5f;   // Fallback when no depth found
        /// <summary>
        /// The scan in DetectWellDepth stops after this many blocks, and it returns this value when
        /// nothing solid or watery turns up.
        /// </summary>
        private const int MAX_BUCKET_DEPTH = 15;             // Maximum well depth to probe

        /// <summary>
        /// Speeds are in blocks per second. Dividing by BucketTravelDistance turns them into a
        /// per-second change of the 0..1 factor, so a 5.5 block travel takes about 0.46 s down and
        /// 1.8 s up.
        /// </summary>
        private const float DROP_SPEED = 12f;
        private const float RAISE_SPEED = 3f;
        /// <summary>
        /// The client ticks about three times as often as the server, so predicted motion stays
        /// smooth between the coarser server updates.
        /// </summary>
        private const int SERVER_ANIMATION_TICK_MS = 50;
        private const int CLIENT_ANIMATION_TICK_MS = 16;
        private const int ROPE_STATE_POLL_MS = 500;
        /// <summary>
        /// Minimum gap between two creak sounds, measured in world elapsed milliseconds.
        /// </summary>
        private const int PULLEY_SOUND_DEBOUNCE_MS = 600;
        private const float BUCKET_FILL_LITRES = 10f;
        /// <summary>
        /// 10 litres at 100 items per litre makes a 1000-item portion stack for TryPutLiquid.
        /// </summary>
        private const int WATER_ITEMS_PER_LITRE = 100;

        /// <summary>
        /// Slot 0 of the single-slot inventory, or null while the inventory has not been created
        /// yet.
        /// </summary>
        public ItemSlot BucketSlot => inventory?[0];

        /// <summary>
        /// Authoritative on the server. On clients it is either predicted locally or overwritten by
        /// each incoming animation packet.
        /// </summary>
        public WellPulleyAnimState AnimationState { get; private set; }

        /// <summary>
        /// Operating needs a rope, a bucket and a bucket at rest; Lowering and Raising are
        /// excluded, so a moving bucket cannot be restarted.
        /// </summary>
        public bool CanOperateBucket =>
            HasRopeAttached
            && !BucketSlot.Empty
            && (AnimationState == WellPulleyAnimState.Idle
                || AnimationState == WellPulleyAnimState.InWater
                || AnimationState == WellPulleyAnimState.Paused);

        public bool IsBucketAnimating =>
            AnimationState == WellPulleyAnimState.Lowering
            || AnimationState == WellPulleyAnimState.Raising;

        public bool IsBucketInWater => AnimationState == WellPulleyAnimState.InWater;

        /// <summary>
        /// Blocks the bucket travels between raised and fully lowered. A depth of 0 or less uses
        /// the 5 block fallback; otherwise a wellDepth of 4 gives 3.5.
        /// </summary>
        private float BucketTravelDistance =>
            wellDepth <= 0 ? FALLBACK_TRAVEL_DISTANCE : wellDepth - BUCKET_BOTTOM_CLEARANCE;

        /// <summary>
        /// Vertical mesh offset of the bucket. Factor 0 gives -0.3, and factor 1 with a 3.5 block
        /// travel gives -0.3 - 3.5 = -3.8.
        /// </summary>
        private float CurrentBucketYOffset =>
            BUCKET_RAISED_Y_OFFSET - currentBucketDepthFactor * BucketTravelDistance;

        /// <summary>
        /// Forwards texture lookups so this entity can be passed as the texture source to
        /// TesselateShape; it yields null until the client has resolved the block source.
        /// </summary>
        public Vintagestory.API.Client.TextureAtlasPosition this[string textureCode] =>
            blockTexPosSource?[textureCode];

        /// <summary>
        /// Falls back to a 1x1 atlas size when no block texture source exists, as on the server.
        /// </summary>
        public Size2i AtlasSize =>
            blockTexPosSource?.AtlasSize ?? new Size2i(1, 1);

        /// <summary>
        /// Identifies bucket-like item stacks that this pulley should attach.
        /// </summary>
        internal static bool IsAttachableBucket(ItemStack stack)
        {
            // Only liquid containers qualify, and the pattern match also turns away a null stack
            // or collectible.
            if (stack?.Collectible is not BlockLiquidContainerBase container)
            {
                return false;
            }

            // Accepts open-top containers that allow held liquid transfer and hold under 20
            // litres; a 20 litre container is turned away even if it is otherwise bucket-like.
            return container.AllowHeldLiquidTransfer
                && container.IsTopOpened
                && container.CapacityLitres < 20f;
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            capi = api as ICoreClientAPI;

            // Ensure inventory exists before use
            if (inventory == null)
            {
                // The inventory id includes the position so each pulley gets its own slot.
                // FromTreeAttributes may already have created the inventory, hence the null check.
                inventory = new InventoryGeneric(1, "wellpulley-bucket-" + Pos, api);
            }

            // Register slot changed events
            if (inventory != null)
            {
                // Hooking SlotModified lets the client rebuild the bucket mesh whenever the slot
                // changes; OnBlockRemoved removes the handler again.
                inventory.SlotModified += OnSlotModified;
            }

            // Client-side setup
            if (capi != null)
            {
                // Resolve block texture source for rope mesh generation
                Block block = Api.World.BlockAccessor.GetBlock(Pos);
                if (block != null)
                {
                    // This must be set before any rope tesselation, because GenRopeMesh passes
                    // this entity as the texture source.
                    blockTexPosSource = capi.Tesselator.GetTextureSource(block);
                }

                // Generate meshes if bucket is already in inventory
                if (inventory != null && !BucketSlot.Empty)
                {
                    // Builds the bucket at the current depth factor, which is 0 (raised) for a
                    // freshly loaded entity.
                    GenBucketMesh();
                    
                    RefreshShape();
                }
            }

            // Start monitoring for rope attachment
            if (HasRopeAttached)
            {
                // Starts only when a rope is already present at load; otherwise OnRopeAttached
                // starts the poll later.
                StartRopeMonitoring();
            }
        }

        public void OnAnimationPacket(Network.WellPulleyAnimPacket packet)
        {
            // Client entry point for server snapshots. It copies the packet fields first, reacts
            // only to a change of state (or to Paused snapshots, which always correct the
            // position), then syncs the ticker and redraws.
            if (Api.Side != EnumAppSide.Client)
            {
                return;
            }

            WellPulleyAnimState previousState = AnimationState;

            // Apply server-authored state before reacting to it.
            AnimationState = packet.AnimationState;
            // The water depth and salt flag are copied too, so the client's splash check uses the
            // server's scan results.
            wellDepth = packet.WellDepth;
            isHoldingInteract = packet.IsHoldingInteract;
            firstWaterBlockDepth = packet.FirstWaterBlockDepth;
            isFirstWaterSaltwater = packet.IsFirstWaterSaltwater;

            // A repeated packet in the same moving state does not reset the position, so local
            // prediction keeps running undisturbed.
            if (previousState != AnimationState)
            {
                BeginClientAnimationForState(previousState, packet);
            }
            else if (AnimationState == WellPulleyAnimState.Paused)
            {
                // Paused packets are corrective snapshots; jump to the exact server position.
                currentBucketDepthFactor = packet.CurrentBucketHeight;
                animationTargetDepthFactor = packet.CurrentBucketHeight;
            }

            // Starts or stops the 16 ms prediction ticker to match the state just applied.
            SyncClientAnimationTickerToState();
            Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        /// <summary>
        /// Applies predictive client behaviour for the packet state.
        ///
        /// InWater is deliberately authoritative and final: if the local ticker was predicting the lowering movement,
        /// it may have stopped slightly beyond bottomClearance because the client did not know the well had zero depth.
        /// The packet is followed immediately so the bucket does not keep moving below the intended anchor point.
        /// </summary>
        private void BeginClientAnimationForState(WellPulleyAnimState previousState, Network.WellPulleyAnimPacket packet)
        {
            switch (AnimationState)
            {
                case WellPulleyAnimState.Lowering:
                    // Only snap the start position when the client isn't already lowering.
                    // Otherwise we'd cause a visible jump back up to the raised offset.
                    if (previousState == WellPulleyAnimState.Idle && clientAnimationTickListenerId == 0)
                    {
                        currentBucketDepthFactor = packet.CurrentBucketHeight;
                    }
                    // Target 1 lets the prediction clamp stop exactly at the bottom while
                    // lowering.
                    animationTargetDepthFactor = 1f;
                    hasPlayedSplashSound = false;  // Reset splash flag for new lowering cycle
                    break;

                case WellPulleyAnimState.InWater:
                    // InWater always snaps to the fully lowered factor 1, whatever the prediction
                    // overshoot or the server's value.
                    currentBucketDepthFactor = 1f;
                    animationTargetDepthFactor = 1f;
                    break;

                case WellPulleyAnimState.Raising:
                    // When raising starts from rest, the server's position is adopted as the
                    // start; from a predicted state the client keeps its own value to avoid a
                    // jump.
                    if (previousState == WellPulleyAnimState.InWater || previousState == WellPulleyAnimState.Paused)
                    {
                        currentBucketDepthFactor = packet.CurrentBucketHeight;
                    }
                    // Target 0 makes the raising clamp stop at the top.
                    animationTargetDepthFactor = 0f;
                    break;

                case WellPulleyAnimState.Paused:
                    // Paused packets are corrective snapshots; jump to the exact server position.
                    currentBucketDepthFactor = packet.CurrentBucketHeight;
                    animationTargetDepthFactor = packet.CurrentBucketHeight;
                    break;

                case WellPulleyAnimState.Idle:
                    // Idle snaps the bucket to the raised position near the pulley.
                    currentBucketDepthFactor = 0f;
                    animationTargetDepthFactor = 0f;
                    break;
            }
        }

        private void SyncClientAnimationTickerToState()
        {
            // Only Lowering and Raising move the bucket, so the client ticker runs just in those
            // two states.
            if (IsBucketAnimating)
            {
                StartClientAnimationTicker();
            }
            else
            {
                StopClientAnimationTicker();
            }
        }

        private void SendAnimationPacket()
        {
            // Only the server sends; it broadcasts a full snapshot to every client on the
            // "wellpulleyanim" channel, tagged with this block's position.
            if (Api.Side != EnumAppSide.Server)
            {
                return;
            }

            var packet = new Network.WellPulleyAnimPacket
            {
                AnimationState = AnimationState,
                CurrentBucketHeight = currentBucketDepthFactor,
                WellDepth = wellDepth,
                IsHoldingInteract = isHoldingInteract,
                FirstWaterBlockDepth = firstWaterBlockDepth,
                IsFirstWaterSaltwater = isFirstWaterSaltwater,
            };
            packet.SetBlockPos(Pos);

            (Api as ICoreServerAPI).Network
                .GetChannel("wellpulleyanim")
                .BroadcastPacket(packet);
        }

        // Get behavior helper
        public bool HasRopeAttached
        {
            get
            {
                // Rope state lives on the pulley behavior; a missing behavior counts as no rope.
                var behavior = GetBehavior<BEBehaviorPulley>();
                return behavior?.HasRopeAttached ?? false;
            }
        }

        private void StartRopeMonitoring()
        {
            // A listener is already running, so a second registration would double the polling.
            if (checkRopeListenerId != 0)
            {
                return;
            }

            // Polls every 500 ms and refreshes the shape only when attachment changes, so the
            // world is not marked dirty on every poll.
            checkRopeListenerId = Api.Event.RegisterGameTickListener((float dt) =>
            {
                bool newState = HasRopeAttached;
                if (newState != lastKnownRopeState)
                {
                    lastKnownRopeState = newState;
                    RefreshShape();

                    // No rope means no monitoring needed.
                    if (!newState)
                    {
                        // Unregisters from inside its own callback; OnRopeAttached starts the poll
                        // again when a rope returns.
                        StopRopeMonitoring();
                    }
                }
            }, ROPE_STATE_POLL_MS);
        }

        private void StopRopeMonitoring()
        {
            if (checkRopeListenerId != 0)
            {
                Api.Event.UnregisterGameTickListener(checkRopeListenerId);
                checkRopeListenerId = 0;
            }
        }

        // Call when rope is attached to restart monitoring
        public void OnRopeAttached()
        {
            // Marking the state true before starting means the poll reacts only to a later detach,
            // not to this attach.
            lastKnownRopeState = true;
            StartRopeMonitoring();
        }

        private void OnSlotModified(int slotId)
        {
            // Only client slot 0 changes matter, because only the client keeps meshes.
            if (capi != null && slotId == 0)  // Bucket slot
            {
                GenBucketMesh();
                Api.World.BlockAccessor.MarkBlockDirty(Pos);
            }
        }

        /// <summary>
        /// Client-only. It picks the spooled shape from the block's last code part, loads it from
        /// the watersheds domain and tesselates it. If the shape is missing, ropeMesh stays null
        /// and OnTesselation tries again next time.
        /// </summary>
        private void GenRopeMesh()
        {
            if (capi == null)
            {
                return;
            }

            Block block = Api.World.BlockAccessor.GetBlock(Pos);
            if (block == null)
            {
                return;
            }

            // The last code part carries the orientation, such as "north" for a wall variant.
            string orientation = block.LastCodePart();
            string basePath = SpooledShapeForOrientation(orientation, out Vec3f shapeRotation);

            AssetLocation loc = AssetLocation.Create("shapes/" + basePath + ".json", "watersheds");
            Shape shape = Shape.TryGet(Api, loc);
            if (shape != null)
            {
                capi.Tesselator.TesselateShape("wellpulleyRope", shape, out ropeMesh, this, shapeRotation);
            }
        }

        /// <summary>
        /// Selects the spooled-rope shape and its rotation for the current orientation.
        /// Wall-mounted pulleys share one shape rotated per side; any other orientation uses the ceiling shape.
        /// </summary>
        private static string SpooledShapeForOrientation(string orientation, out Vec3f rotation)
        {
            // "east" gives the wall shape turned 90 degrees about Y, "south" gives it unturned,
            // and any other suffix gives the unrotated ceiling shape.
            rotation = new Vec3f();
            switch (orientation)
            {
                case "north":
                    rotation.Y = 180;
                    return "block/wood/wellpulley/wall-spooled";
                case "east":
                    rotation.Y = 90;
                    return "block/wood/wellpulley/wall-spooled";
                case "south":
                    return "block/wood/wellpulley/wall-spooled";
                case "west":
                    rotation.Y = 270;
                    return "block/wood/wellpulley/wall-spooled";
                default:
                    return "block/wood/wellpulley/ceiling-spooled";
            }
        }

        private void GenBucketMesh()
        {
            // Needs the client, an inventory and a bucket; otherwise the existing meshes are left
            // as they are.
            if (capi == null || inventory == null || BucketSlot.Empty) return;

            var itemstack = BucketSlot.Itemstack;
            if (itemstack?.Collectible == null) return;

            // Cleared first, so a failed generation leaves no stale mesh at the old depth.
            bucketMesh = null;

            // A contained mesh source lets the collectible build its own mesh for this slot and
            // position; the default block mesh is the fallback.
            IContainedMeshSource meshsource = itemstack.Collectible.GetCollectibleInterface<IContainedMeshSource>();

            if (meshsource != null)
            {
                bucketMesh = meshsource.GenMesh(BucketSlot, capi.BlockTextureAtlas, Pos);

                if (bucketMesh != null)
                {
                    TranslateToCurrentBucketDepth(bucketMesh);
                    // Only the contained-mesh path gets the light vertex data; the default block
                    // mesh path is only translated.
                    ApplyLightAffectedRenderFlags(bucketMesh);
                }
            }
            else if (itemstack.Block != null)
            {
                MeshData defaultMesh = capi.TesselatorManager.GetDefaultBlockMesh(itemstack.Block);
                if (defaultMesh != null)
                {
                    // The translation is applied to a clone rather than to the mesh returned by
                    // the tesselator manager.
                    bucketMesh = defaultMesh.Clone();
                    TranslateToCurrentBucketDepth(bucketMesh);
                }
            }

            // Always regenerate rope alongside bucket mesh so both move together
            GenBucketRopeMesh();
        }

        /// <summary>
        /// The bucket's mesh is generated in a local space with origin at the bucket's base. This translates it vertically
        /// so it lines up with <see cref="CurrentBucketYOffset"/>: raised near the pulley at 0, and lowered
        /// down near the well bottom by simply moving by a larger Y offset.
        /// </summary>
        private void TranslateToCurrentBucketDepth(MeshData mesh)
        {
            // Shifts every vertex by the current offset; with factor 0 that is -0.3.
            mesh.Translate(0f, CurrentBucketYOffset, 0f);
        }

        /// <summary>
        /// Replicates what <c>ItemStackTileEntityRenderer</c> does for dynamically-rendered tile item stacks:
        /// assigns the CustomInts/CustomFloats extra vertex data that the chunk shaders expect, so the bucket's
        /// baked-in vertex lighting gets used and its fog/light-affection behave like a real item stack.
        /// Without this, the bucket looks flat and overly bright compared to the surrounding wood.
        /// </summary>
        private static void ApplyLightAffectedRenderFlags(MeshData mesh)
        {
            // One custom int per vertex, sized by FlagsCount and all set to the same value below.
            mesh.CustomInts = new CustomMeshDataPartInt(mesh.FlagsCount)
            {
                Count = mesh.FlagsCount
            };

            mesh.CustomInts.Values.Fill(1 << 28);

            // Two custom floats per vertex, left at their default values.
            mesh.CustomFloats = new CustomMeshDataPartFloat(mesh.FlagsCount * 2)
            {
                Count = mesh.FlagsCount * 2
            };
        }

        private void GenBucketRopeMesh()
        {
            // Only generate bucket rope if pulley is attached to rope
            if (capi == null || inventory == null || BucketSlot.Empty || !HasRopeAttached)
            {
                bucketRopeMesh = null;
                return;
            }

            Block ropeBlock = Api.World.GetBlock(new AssetLocation("game:supportrope-one-new"));
            // Reuses the base game's support rope block and beam placer meshes to draw a straight
            // rope between two points.
            var ropeModSystem = Api.ModLoader.GetModSystem<ModSystemSupportBeamPlacer>(true);

            MeshData[] ropeMeshes = ropeModSystem.getOrCreateBeamMeshes(ropeBlock, false, null, null);
            if (ropeMeshes == null || ropeMeshes.Length == 0)
            {
                bucketRopeMesh = null;
                return;
            }

            // Rope goes from the pulley's rope attach point down to a hook point near the
            // top of the bucket, both at the block's horizontal centre.
            var ropeStart = new Vec3f(0.5f, ROPE_PULLEY_Y_OFFSET, 0.5f);
            // At factor 0 the end is at -0.3 + 0.75 = 0.45; at factor 1 with a 5.5 block travel it
            // is -5.8 + 0.75 = -5.05.
            var ropeEnd = new Vec3f(0.5f, CurrentBucketYOffset + ROPE_TO_BUCKET_TOP, 0.5f);

            // Builds one rope span from start to end out of the support rope segment meshes.
            bucketRopeMesh = ModSystemSupportBeamPlacer.generateMesh(
                ropeStart,
                ropeEnd,
                BlockFacing.UP,
                ropeMeshes,
                0f
            );
        }

        /// <summary>
        /// Probes downward from the pulley to find the first solid (non water) block.
        ///
        /// The returned value is the number of visible rope segments, not the number of checked
        /// Y positions. While scanning, we also record the top of the first water block below the
        /// pulley. That later value lets the lowering animation delay the bucket fill until it
        /// reaches the water instead of making the well appear filled as soon as it starts dropping.
        /// </summary>
        private int DetectWellDepth()
        {
            // Water results are reset on each scan, so a well that has changed since the last
            // cycle keeps no earlier water info.
            firstWaterBlockDepth = -1;
            isFirstWaterSaltwater = false;
            isHydrateOrDiedrateWater = false;

            // Checks each block straight below the pulley, from one block down to 15 blocks down.
            for (int depth = 1; depth <= MAX_BUCKET_DEPTH; depth++)
            {
                Block block = Api.World.BlockAccessor.GetBlock(Pos.DownCopy(depth));
                if (block == null) continue;

                // Record the first water block before deciding whether this depth is solid.
                // This lets wellwater source blocks, saltwater, and normal water all share one scan.
                if (firstWaterBlockDepth == -1)
                {
                    // Only the first water block is recorded; deeper water is ignored.
                    TryRecordFirstWaterBlock(block, depth);
                }

                // Stop at the first solid block.
                if (IsSolidCollisionBlock(block))
                {
                    // If water was found above the solid block,
                    // return the water depth (not the collision depth)
                    if (firstWaterBlockDepth > 0 && firstWaterBlockDepth < depth)
                    {
                        // Water above the floor decides the depth: air at 1 to 3, water at 4 and
                        // stone at 5 returns 4.
                        return firstWaterBlockDepth;
                    }

                    // Only valid if collision is NOT immediately below pulley
                    if (depth > 1)
                    {
                        // A dry well with air at 1 to 3 and stone at 4 returns 3, the open blocks
                        // above the floor.
                        return depth - 1;
                    }

                    // No water detected and collision immediately below pulley = 0 depth
                    return 0;
                }
            }

            // If fallback found water, return water depth; otherwise max depth
            if (firstWaterBlockDepth > 0)
            {
                // Water was found but no floor within 15 blocks, so the water depth is used.
                return firstWaterBlockDepth;
            }

            // Neither water nor a floor was found within the probe range.
            return MAX_BUCKET_DEPTH;  // Fallback
        }

        /// <summary>
        /// Classifies a candidate well block relative to the currently supported monitored well blocks.
        /// </summary>
        private void TryRecordFirstWaterBlock(Block block, int depth)
        {
            // Only the path is tested and the domain is ignored, so any block whose path starts
            // with these prefixes counts.
            string path = block.Code?.Path;
            if (path == null)
            {
                return;
            }

            if (path.StartsWith("wellwater"))
            {
                hydrateOrDiedrateWaterPortionCode = BuildHydrateOrDiedrateWaterPortionCode(path);
                isHydrateOrDiedrateWater = true;
                // wellwater keeps isFirstWaterSaltwater false from the reset; its saltiness is
                // carried in the portion code instead.
                firstWaterBlockDepth = depth;
            }
            else if (path.StartsWith("water"))
            {
                firstWaterBlockDepth = depth;
                isFirstWaterSaltwater = false;
            }
            else if (path.StartsWith("saltwater"))
            {
                firstWaterBlockDepth = depth;
                // Saltwater selects "saltwaterportion" in ResolveWaterPortionCode.
                isFirstWaterSaltwater = true;
            }
        }

        private static string BuildHydrateOrDiedrateWaterPortionCode(string blockCode)
        {
            // Appends at most one contamination word and then at most one salinity word; a path
            // with "muddy" and "salt" gives "hydrateordiedrate:wellwaterportion-muddysalt".
            string code = "hydrateordiedrate:wellwaterportion-";

            if (blockCode.Contains("muddy"))
            {
                code += "muddy";
            }
            else if (blockCode.Contains("poisoned"))
            {
                code += "poisoned";
            }
            else if (blockCode.Contains("tainted"))
            {
                code += "tainted";
            }

            // "fresh" is checked before "salt", so a path containing both yields "fresh".
            if (blockCode.Contains("fresh"))
            {
                code += "fresh";
            }
            else if (blockCode.Contains("salt"))
            {
                code += "salt";
            }

            return code;
        }

        /// <summary>
        /// Determines whether a block should stop the downward probe:
        /// any non-air block that has at least one collision box.
        /// </summary>
        private static bool IsSolidCollisionBlock(Block block)
        {
            // Id 0 is skipped, as are blocks with null or empty collision boxes, so blocks without
            // collision boxes never stop the scan.
            return block.Id != 0 && block.CollisionBoxes != null && block.CollisionBoxes.Length > 0;
        }

        public bool HandleBucketOperation(bool isStarting)
        {
            // Only the start of an interaction is handled here; other calls are reported as not
            // handled.
            if (!isStarting)
            {
                return false;
            }

            // After a finished cycle, a click that is still held is refused until a release clears
            // the lock.
            if (hasCompletedCycle && !HasReleasedInteractSinceStart)
            {
                return false;
            }

            // Start a new cycle only from idle and only when the player is not still holding
            // an ongoing cycle. Otherwise this is simply another interact tick while raising/lowering/paused.
            if (AnimationState == WellPulleyAnimState.Idle && !isCurrentlyInteracting)
            {
                // A new cycle starts only from Idle with no cycle still held.
                return TryStartBucketOperation();
            }

            // On the client ContinueBucketOperation returns at once, so only the server changes
            // state here; true still tells the caller the interaction was taken.
            ContinueBucketOperation();
            return true;
        }

        /// <summary>
        /// Attempts to start a lower/fill/raise cycle.
        ///
        /// Server owns gameplay timing. Client owns only immediate visual prediction.
        /// When the well has zero visible depth, the bucket is already effectively at the well bottom.
        /// In that case the client must still begin the same raising task because the server will fill
        /// immediately too; the packet then confirms the server-authored state.
        /// </summary>
        private bool TryStartBucketOperation()
        {
            // Refuses to start when the bucket cannot be operated, is not Idle, or the previous
            // hold is still active.
            if (!CanOperateBucket || AnimationState != WellPulleyAnimState.Idle) return false;

            // Don't start a new cycle if the player is still holding from before.
            if (!HasReleasedInteractSinceStart && isCurrentlyInteracting)
            {
                return false;
            }

            // Lock the interaction so we don't enter the raising-tick path
            // until the player releases the button.
            isCurrentlyInteracting = true;

            // Reset completion flag — this is a new cycle.
            hasCompletedCycle = false;
            // Cleared here; StopBucketOperation or ResetInteraction set it again on the server.
            HasReleasedInteractSinceStart = false;
            hasPlayedSplashSound = false;
            // Both sides scan, so the client has the water depth for its splash check before the
            // first packet arrives.
            wellDepth = DetectWellDepth();

            if (Api.Side == EnumAppSide.Client)
            {
                // The client predicts the lowering only; filling and all state changes stay with
                // the server.
                BeginPredictiveLoweringOnClient();
                return true;
            }

            if (Api.Side == EnumAppSide.Server)
            {
                // A depth of 0 means a solid block sits right below the pulley. The state goes
                // straight to InWater at factor 0 and no ticker starts.
                if (wellDepth == 0)
                {
                    AnimationState = WellPulleyAnimState.InWater;
                    currentBucketDepthFactor = 0f;
                    MarkDirty();
                    SendAnimationPacket();
                    return true;
                }

                AnimationState = WellPulleyAnimState.Lowering;
                currentBucketDepthFactor = 0f;

                // From here the ticker moves the bucket; this packet tells clients that lowering
                // has started.
                StartServerAnimationTicker();
                MarkDirty();
                SendAnimationPacket();
            }

            return true;
        }

        private void BeginPredictiveLoweringOnClient()
        {
            // Predict immediately for responsiveness, but do not fill locally.
            AnimationState = WellPulleyAnimState.Lowering;
            // Prediction always starts from the top, matching the server's starting factor of 0.
            currentBucketDepthFactor = 0f;
            animationTargetDepthFactor = 1f;

            StartClientAnimationTicker();
            Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        /// <summary>
        /// Handles subsequent interact clicks after a cycle has already started.
        /// From InWater or Paused, continue raising.
        /// While already raising, keep isHoldingInteract fresh.
        /// Do not use this as the initial way to start a cycle.
        /// </summary>
        public void ContinueBucketOperation()
        {
            // Only the server changes cycle state; client calls do nothing.
            if (Api.Side != EnumAppSide.Server)
            {
                return;
            }

            // From the bottom or a paused point, raising resumes from the stored factor rather
            // than restarting.
            if (AnimationState == WellPulleyAnimState.InWater || AnimationState == WellPulleyAnimState.Paused)
            {
                AnimationState = WellPulleyAnimState.Raising;
                isHoldingInteract = true;
                StartServerAnimationTicker();
                MarkDirty();
                SendAnimationPacket();
                return;
            }

            if (AnimationState == WellPulleyAnimState.Raising)
            {
                // Play creak only once the bucket has visibly left its step above the well but not yet close
                // to the pulley. The first few rendered offsets can sit at the animation's idle top
                // position while the server has already entered Raising, otherwise the sound can start on
                // the opening click frame and feel disconnected from the first visible movement.
                if (currentBucketDepthFactor >= 0.1f)
                {
                    // Creaks only once the bucket is at least a tenth of the way down, so the
                    // sound matches visible movement.
                    PlayPulleyCreakDebounced();
                }
                // Refreshes the hold flag on every interact tick, so TickServerRaising keeps
                // moving until the player releases.
                isHoldingInteract = true;
            }
        }

        private void PlayPulleyCreakDebounced()
        {
            // With a creak at 1000 ms, a call at 1400 ms is skipped and one at 1600 ms plays
            // again; the sound carries 32 blocks.
            long now = Api.World.ElapsedMilliseconds;
            if (now - lastPulleySoundTime >= PULLEY_SOUND_DEBOUNCE_MS)
            {
                Api.World.PlaySoundAt(new AssetLocation("watersheds:sounds/429215__soundartist__14-polea"), Pos, 0, null, false, 32f);
                lastPulleySoundTime = now;
            }
        }

        /// <summary>
        /// Stops an ongoing cycle and records that the player released the interact button.
        /// While raising, the cycle becomes Paused and stores the current depth so a later
        /// interact can continue raising instead of starting a fresh lowering cycle.
        /// </summary>
        public void StopBucketOperation()
        {
            if (Api.Side != EnumAppSide.Server)
            {
                return;
            }

            // Records the release for every state, which lets a finished cycle accept the next
            // click.
            HasReleasedInteractSinceStart = true;
            isHoldingInteract = false;

            // Releasing mid-raise pauses the bucket where it is; the next interact resumes through
            // ContinueBucketOperation.
            if (AnimationState == WellPulleyAnimState.Raising)
            {
                AnimationState = WellPulleyAnimState.Paused;
                MarkDirty();
                SendAnimationPacket();
                return;
            }

            // Once a cycle has ended in Idle, the release also drops the interaction lock so the
            // next click can start fresh.
            if (AnimationState == WellPulleyAnimState.Idle && hasCompletedCycle)
            {
                // Release any post‑completion lock so the player doesn't have to cancel or re‑equip.
                isCurrentlyInteracting = false;
            }
        }

        /// <summary>
        /// Clears the interaction state so a new lower/fill/raise cycle can begin cleanly.
        ///
        /// UseTimeCancelable can fire the cancel callback after explicit
        /// StopBucketOperation() logic. During a raising/paused cycle, canceling must not reset the animation state.
        /// When the cycle has completed, the player releasing the interact button resets the completion flag
        /// so that a new cycle can begin on the next click.
        /// </summary>
        public void ResetInteraction()
        {
            if (Api.Side != EnumAppSide.Server)
            {
                return;
            }

            // Clears every hold flag unconditionally, whatever the current animation state.
            isCurrentlyInteracting = false;
            isHoldingInteract = false;
            HasReleasedInteractSinceStart = true;

            // The completion flag is cleared only in Idle, so a cancel during Raising or Paused
            // leaves the cycle intact.
            if (AnimationState == WellPulleyAnimState.Idle)
            {
                hasCompletedCycle = false;
            }
        }

        private void FillBucketFromWater()
        {
            // Filling happens only on the server and only from TickServerLowering at full depth.
            if (Api.Side != EnumAppSide.Server)
            {
                return;
            }

            // Only fill if well has depth
            if (firstWaterBlockDepth <= 0 || BucketSlot.Empty)
            {
                return;
            }

            // Check if bucket is a liquid container
            if (BucketSlot.Itemstack?.Block is not BlockLiquidContainerBase container)
            {
                return;
            }

            // Check if container already has content
            ItemStack existingContent = container.GetContent(BucketSlot.Itemstack);
            // Any existing content is removed, so the bucket ends up holding only the new water.
            if (existingContent != null)
            {
                // Clear any existing content before filling.
                container.SetContent(BucketSlot.Itemstack, null);
            }

            // Create water or saltwater portion stack based on the first water block below this pulley.
            string waterPortionCode = ResolveWaterPortionCode();
            // A code that resolves to no registered item ends the fill here.
            Item waterPortionItem = Api.World.GetItem(new AssetLocation(waterPortionCode));
            if (waterPortionItem == null)
            {
                return;
            }

            // 100 items per litre times 10 litres gives a 1000-item stack.
            ItemStack waterPortion = new ItemStack(waterPortionItem, WATER_ITEMS_PER_LITRE * (int)BUCKET_FILL_LITRES);

            // Fill bucket with 10 litres of water.
            int filled = container.TryPutLiquid(BucketSlot.Itemstack, waterPortion, BUCKET_FILL_LITRES);
            // Dirty marking and resync happen only when some liquid actually went in.
            if (filled > 0)
            {
                BucketSlot.MarkDirty();
                MarkDirty();
                Api.World.BlockAccessor.MarkBlockEntityDirty(Pos);
            }
        }

        private string ResolveWaterPortionCode()
        {
            // Well water takes precedence, then saltwater, then fresh water; the plain codes carry
            // no domain, so they resolve in the default game domain.
            if (isHydrateOrDiedrateWater)
            {
                return hydrateOrDiedrateWaterPortionCode;
            }

            return isFirstWaterSaltwater ? "saltwaterportion" : "waterportion";
        }

        // Server animation ticker

        private void StartServerAnimationTicker()
        {
            // Registers only when none is running, so repeated starts during raising do not stack
            // tick listeners.
            if (animationTickListenerId == 0)
            {
                animationTickListenerId = RegisterGameTickListener(OnAnimationTick, SERVER_ANIMATION_TICK_MS);
            }
        }

        private void StopServerAnimationTicker()
        {
            // The id is reset to 0 so a later start can register a new listener.
            if (animationTickListenerId != 0)
            {
                UnregisterGameTickListener(animationTickListenerId);
                animationTickListenerId = 0;
            }
        }

        private void StartClientAnimationTicker()
        {
            // Registers only when no prediction ticker is running.
            if (clientAnimationTickListenerId == 0)
            {
                clientAnimationTickListenerId = RegisterGameTickListener(OnClientAnimationTick, CLIENT_ANIMATION_TICK_MS);
            }
        }

        private void StopClientAnimationTicker()
        {
            // The id is reset to 0, which BeginClientAnimationForState reads as no prediction in
            // progress.
            if (clientAnimationTickListenerId != 0)
            {
                UnregisterGameTickListener(clientAnimationTickListenerId);
                clientAnimationTickListenerId = 0;
            }
        }

        /// <summary>
        /// Server animation tick.
        ///
        /// Server advances the bucket and emits WellPulleyAnimPacket when the state changes.
        /// </summary>
        private void OnAnimationTick(float dt)
        {
            // Only the server advances here. Any state that does not move stops the ticker on its
            // next tick, and packets go out only on state changes, so clients rely on prediction
            // between them.
            if (Api.Side != EnumAppSide.Server)
            {
                return;
            }

            bool shouldSendPacket = false;

            switch (AnimationState)
            {
                case WellPulleyAnimState.Lowering:
                    shouldSendPacket = TickServerLowering(dt);
                    break;

                case WellPulleyAnimState.Raising:
                    shouldSendPacket = TickServerRaising(dt);
                    break;

                default:
                    StopServerAnimationTicker();
                    break;
            }

            if (shouldSendPacket)
            {
                MarkDirty();
                SendAnimationPacket();
            }
        }

        private bool TickServerLowering(float dt)
        {
            // With a 5.5 block travel and a 50 ms tick, each tick adds 0.05 * 12 / 5.5, about
            // 0.109, reaching 1 after about 10 ticks.
            currentBucketDepthFactor += dt * (DROP_SPEED / BucketTravelDistance);

            if (currentBucketDepthFactor < 1f)
            {
                return false;
            }

            // Clamped to exactly 1 so overshoot from the last tick never reaches clients.
            currentBucketDepthFactor = 1f;
            AnimationState = WellPulleyAnimState.InWater;
            StopServerAnimationTicker();
            // The fill runs after the switch to InWater, and the packet sent by the caller reports
            // the filled state.
            FillBucketFromWater();
            return true;
        }

        private bool TickServerRaising(float dt)
        {
            if (!isHoldingInteract)
            {
                // Pausing leaves the ticker running; the next tick falls into the default branch
                // and stops it.
                AnimationState = WellPulleyAnimState.Paused;
                return true;
            }

            // With a 5.5 block travel each tick removes about 0.027, so a full raise takes around
            // 37 ticks, about 1.8 s.
            currentBucketDepthFactor -= dt * (RAISE_SPEED / BucketTravelDistance);

            if (currentBucketDepthFactor > 0f)
            {
                return false;
            }

            currentBucketDepthFactor = 0f;
            AnimationState = WellPulleyAnimState.Idle;
            // Completing frees the interaction but sets hasCompletedCycle, so a click still held
            // cannot start another lowering until release.
            isCurrentlyInteracting = false;
            hasCompletedCycle = true;
            StopServerAnimationTicker();
            return true;
        }

        /// <summary>
        /// Client prediction tick.
        ///
        /// Client moves by the tick's elapsed time instead of discrete tick counts.
        /// This gives <c>movePerSecond</c> semantics and prevents speed drift as dt changes.
        /// </summary>
        private void OnClientAnimationTick(float dt)
        {
            if (Api.Side != EnumAppSide.Client)
            {
                return;
            }

            // Packets may have stopped the motion between ticks, so the state is checked again
            // each tick.
            if (!IsBucketAnimating)
            {
                return;
            }

            bool isLowering = AnimationState == WellPulleyAnimState.Lowering;
            float speed = isLowering ? DROP_SPEED : RAISE_SPEED;
            float movePerSecond = speed / BucketTravelDistance;
            float directionSign = isLowering ? 1f : -1f;
            float previousDepthFactor = currentBucketDepthFactor;

            // With a 5.5 block travel and a 16 ms tick, lowering adds about 12 / 5.5 * 0.016 ≈
            // 0.035 per tick.
            currentBucketDepthFactor += dt * movePerSecond * directionSign;

            // InWater packet will follow exactly. The client may overshoot slightly due to missing server knowledge,
            // but the packet is authoritative and will correct the final position. For now, we'll just cap it
            // at the target depth to avoid visual jitter.
            if (isLowering)
            {
                // The splash check runs before the clamp because the water surface factor can lie
                // above 1.
                PlaySplashIfBucketEnteredWater(previousDepthFactor);
                currentBucketDepthFactor = Math.Min(currentBucketDepthFactor, animationTargetDepthFactor);
            }
            else
            {
                currentBucketDepthFactor = Math.Max(currentBucketDepthFactor, animationTargetDepthFactor);
            }

            // Rebuilt only when a bucket mesh already exists; OnTesselation builds the first one.
            if (bucketMesh != null && capi != null)
            {
                GenBucketMesh();
                Api.World.BlockAccessor.MarkBlockDirty(Pos);
            }
        }

        /// <summary>
        /// Plays a one-shot splash when a predicted lowering bucket passes the first well water block.
        ///
        /// The water block depth is measured from the pulley up to the top face of that block. Converting that depth
        /// into the same normalized factor used by <see cref="CurrentBucketYOffset"/> means the splash happens when
        /// the visible bucket top crosses the water surface, without needing a separate water-entry packet.
        /// </summary>
        private void PlaySplashIfBucketEnteredWater(float previousDepthFactor)
        {
            // Check if valid water block was detected
            if (firstWaterBlockDepth <= 0 || hasPlayedSplashSound)
            {
                return;
            }

            // With firstWaterBlockDepth 4 and a wellDepth of 4, the travel is 3.5 and the surface
            // factor is (-0.3 + 4) / 3.5 ≈ 1.057.
            float waterSurfaceDepthFactor = (BUCKET_RAISED_Y_OFFSET + firstWaterBlockDepth) / BucketTravelDistance;
            bool crossedWaterSurface = previousDepthFactor < waterSurfaceDepthFactor
                && currentBucketDepthFactor >= waterSurfaceDepthFactor;

            if (!crossedWaterSurface)
            {
                return;
            }

            // Play splash sound at the actual water block depth
            BlockPos soundPos = Pos.DownCopy(firstWaterBlockDepth);
            // The sound plays at the water block's position, not at the pulley, and carries 32
            // blocks.
            Api.World.PlaySoundAt(new AssetLocation("game:sounds/environment/largesplash2"), soundPos, 0, null, false, 32f);
            hasPlayedSplashSound = true;
        }

        /// <summary>
        /// Called by the renderer or mesh system each tesselation tick.
        ///
        /// Rope and bucket meshes are generated here when missing, and the
        /// cached rope mesh is dropped once the rope is detached.
        /// </summary>
        public override bool OnTesselation(
            ITerrainMeshPool mesher,
            ITesselatorAPI tessThreadTesselator
        )
        {
            // Rope state is also tracked here, so attach and detach are noticed even when the poll
            // is not running.
            bool newState = HasRopeAttached;
            if (newState != lastKnownRopeState)
            {
                lastKnownRopeState = newState;

                if (Api?.World?.BlockAccessor != null)
                {
                    Api.World.BlockAccessor.MarkBlockDirty(Pos);
                }
            }

            // Render the spooled rope only while a rope is attached.
            if (newState)
            {
                // A missing rope mesh is built lazily on the client the first time it is needed.
                if (ropeMesh == null && capi != null)
                {
                    GenRopeMesh();
                }

                if (ropeMesh != null)
                {
                    mesher.AddMeshData(ropeMesh, 1);
                }
            }
            else
            {
                // Clear cached mesh when unattached so we never render a detached rope.
                if (ropeMesh != null)
                {
                    // Dropping the cached mesh forces a new build after the next attach.
                    ropeMesh = null;
                }
            }

            // Render bucket if attached
            if (inventory != null && !BucketSlot.Empty)
            {
                if (bucketMesh == null && capi != null)
                {
                    // Builds the bucket mesh lazily when the slot was filled before any
                    // client-side generation.
                    GenBucketMesh();
                }

                // Bucket rope goes first so the bucket (and its legs) renders on top of it.
                if (bucketRopeMesh != null)
                {
                    mesher.AddMeshData(bucketRopeMesh, 1);
                }

                if (bucketMesh != null)
                {
                    // Meshes are added with the same value as the rope meshes above.
                    mesher.AddMeshData(bucketMesh, 1);
                }
            }

            // Return false to allow default block rendering.
            return false;
        }

        /// <summary>
        /// Refreshes world chunk shape state after mesh-relevant changes.
        ///
        /// Marks block entity and block dirty so Vintage Story re-tesselates.
        /// </summary>
        public void RefreshShape()
        {
            // Marks both the entity, for resync, and the block, for re-tesselation; it does
            // nothing before the entity has an API and position.
            if (Api?.World?.BlockAccessor != null && Pos != null)
            {
                Api.World.BlockAccessor.MarkBlockEntityDirty(Pos);
                Api.World.BlockAccessor.MarkBlockDirty(Pos);
            }
        }

        /// <summary>
        /// Handles mutation of bucket-related state during interaction.
        ///
        /// - Extract the attached bucket with an empty hand
        /// - Attach a held bucket to an empty pulley
        /// </summary>
        public bool TryHandleBucketInteraction(IPlayer byPlayer)
        {
            // Returns true when the interaction was consumed here and false to let other handlers
            // run.
            ItemSlot activeSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
            ItemStack held = activeSlot.Itemstack;

            string code = held?.Collectible?.Code?.Path;

            // Rope items go through BEBehaviorPulley.OnBlockInteractStart.
            if (code == "rope")
            {
                // Rope items are left to the pulley behavior.
                return false;
            }

            // Explicitly block bucket extraction and insertion while an animation is in progress.
            if (AnimationState != WellPulleyAnimState.Idle)
            {
                // Any state other than Idle, including InWater and Paused, blocks taking or adding
                // a bucket.
                ShowBucketBusyError();
                return true;
            }

            // Bucket extraction: empty hand while a bucket is attached.
            if (activeSlot.Empty && !BucketSlot.Empty)
            {
                // An empty hand takes the attached bucket.
                GiveBucketToPlayer(byPlayer);
                return true;
            }

            // Bucket attachment: held jug-like bucket with an empty pulley slot. Let non-bucket ropes/items
            // continue to behave normally even when this BE is being hit.
            if (IsAttachableBucket(held) && BucketSlot.Empty)
            {
                // A suitable bucket is taken from the hand only while the pulley slot is empty.
                return TryTakeBucketFromHand(byPlayer, activeSlot, held);
            }

            // No bucket attach/extract intent matched. Let surrounding game behaviour continue where applicable.
            return false;
        }

        /// <summary>
        /// Shows a descriptive, no-spam dynamic hint instead of cancelling the interaction silently.
        /// The hint describes the actual current state: bucket still in water, bucket animating,
        /// or paused mid-cycle.
        /// </summary>
        private void ShowBucketBusyError()
        {
            if (capi == null)
            {
                return;
            }

            // InWater asks to raise first, Lowering or Raising asks to wait, and any other state,
            // which here is Paused, asks to finish raising.
            string message = IsBucketInWater
                ? Lang.Get("watersheds:wellpulley-raisebucketfirst")
                : IsBucketAnimating
                    ? Lang.Get("watersheds:wellpulley-waitbucketstop")
                    : Lang.Get("watersheds:wellpulley-finishraising");

            // The "bucketbusy" code identifies this hint to the in-game error display.
            capi.TriggerIngameError(this, "bucketbusy", message);
        }

        /// <summary>
        /// Cleans up block entity resources and attached item. Called when the pulley block is removed.
        /// </summary>
        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            // Stops the rope poll and unhooks the slot handler so no listener outlives the removed
            // block.
            StopRopeMonitoring();
            if (inventory != null)
            {
                inventory.SlotModified -= OnSlotModified;
            }

            // Drop bucket if attached.
            if (!BucketSlot.Empty)
            {
                // Drops the bucket at the centre of the removed block and empties the slot.
                Api.World.SpawnItemEntity(BucketSlot.Itemstack, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                BucketSlot.Itemstack = null;
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            // Only the inventory is saved; the animation state is never written.
            base.ToTreeAttributes(tree);
            if (inventory != null)
            {
                ITreeAttribute inventoryTree = new TreeAttribute();
                inventory.ToTreeAttributes(inventoryTree);
                tree["inventory"] = inventoryTree;
            }
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);

            // Falls back to the world accessor's API when this entity has not yet been
            // initialized.
            var api = Api ?? worldAccessForResolve.Api;

            if (inventory == null && api != null)
            {
                // The inventory may be created here before Initialize, which then finds it and
                // skips its own creation.
                inventory = new InventoryGeneric(1, "wellpulley-bucket-" + Pos, api);
            }

            if (tree.HasAttribute("inventory") && inventory != null)
            {
                if (tree["inventory"] is ITreeAttribute invTree)
                {
                    inventory.FromTreeAttributes(invTree);
                    // Resolves the loaded stacks against the world's registered blocks and items.
                    inventory.ResolveBlocksOrItems();
                }
            }

            // Animation state is intentionally transient.
            // Chunk load must never resume an in-progress lower/fill/raise cycle from packet input.
            if (Api?.Side == EnumAppSide.Server)
            {
                // A server-side load always returns the pulley to Idle at the top.
                ResetServerAnimationStateAfterLoad();
            }

            // Client-side visual rebuild only. Do not authorize server state from client.
            if (inventory != null && !BucketSlot.Empty)
            {
                if (Api?.Side == EnumAppSide.Server)
                {
                    // Marks the server copy dirty so clients receive the loaded bucket.
                    MarkDirty();
                }
                if (Api?.Side == EnumAppSide.Client && capi != null)
                {
                    // Client-only rebuild of the bucket and its rope from the loaded slot.
                    GenBucketMesh();
                    RefreshShape();
                }
            }
        }

        private void ResetServerAnimationStateAfterLoad()
        {
            // Resets every cycle flag and the depth as if no cycle had run, and stops any running
            // server ticker.
            AnimationState = WellPulleyAnimState.Idle;
            wellDepth = 0;
            currentBucketDepthFactor = 0f;
            isHoldingInteract = false;
            isCurrentlyInteracting = false;
            hasCompletedCycle = false;
            HasReleasedInteractSinceStart = true;
            StopServerAnimationTicker();
        }
    }
}
