/*
 * Turns nearby entities' contact with water into a short list of rings that expand and fade, then
 * packs those rings into float arrays for shaders. PrepareFrame drives everything. About ten times
 * a second, EmitTick scans the player and the entities near it. ProcessEntity keeps a Track per
 * entity with its last position and in-water state, and calls Emit for entry splashes and for
 * rings spaced along the path. Every frame, BuildUniformData ages the ripples, drops expired ones
 * and fills the surface and SSR arrays. WritePerFrame uploads the surface arrays, while the SSR
 * arrays are only exposed through properties.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using IxviBex.Core;
using IxviBex.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace IxviBex.Features.WaterRipples
{
    /// <summary>
    /// Moving ripples on the water surface, from anything in it: swimmers, boats, rafts
    /// and fish. Fish excite only while swimming at the surface.
    /// Two buffers are filled: rp_a/rp_b for the surface shader, and a second set that
    /// the SSR shader reads through <see cref="SsrRippleA"/>/<see cref="SsrRippleB"/>.
    /// </summary>
    public sealed class WaterRippleFeature : IModFeature, IDisposable, IUniformSource
    {
        private readonly ICoreClientAPI _capi;
        private readonly Func<ConfigLoader> _getConfig;

        /// <summary>
        /// Capacity of the ripple pool and of each uniform array, at four floats per row. When the
        /// pool is full, Emit overwrites the oldest ripple.
        /// </summary>
        private const int RpMax = 64;
        /// <summary>
        /// Scans run at 10 Hz, so ScanInterval is 0.1 s. That interval is also the time step used
        /// to turn a height drop into a fall speed and to backdate trail rings.
        /// </summary>
        private const float ScanHz = 10f;
        private const float ScanInterval = 1f / ScanHz;
        /// <summary>
        /// EmitTick skips entities more than 40 blocks from the player on X or Z, or more than 20
        /// on Y. The test is a box, not a circle.
        /// </summary>
        private const float ScanHorRange = 40f;
        private const float ScanVertRange = 20f;

        /// <summary>
        /// A trail ring is emitted every 0.6 blocks of horizontal travel. The same 0.6 normalises
        /// AmpScale, so a body 0.6 across gets a scale of 1.
        /// </summary>
        private const float RingSpacing = 0.6f;
        private const float MoveStrength = 0.75f;
        /// <summary>
        /// Before AmpScale, entry splash strength is min(2.5, 0.75 + fallSpeed * 0.18).
        /// EntrySplashMax caps both that sum and AmpScale itself.
        /// </summary>
        private const float EntryBase = 0.75f;
        private const float SplashBoost = 0.18f;
        private const float EntrySplashMax = 2.5f;

        /// <summary>
        /// Rings grow 1.2 blocks per second from their base radius.
        /// </summary>
        private const float ExpandSpeed = 1.2f;
        /// <summary>1/tau: how fast the strength decays.</summary>
        private const float InvTau = 1f;
        /// <summary>Falloff factor k: the 1/(1+k*Radius) spreading term.</summary>
        private const float FalloffK = 1.2f;
        /// <summary>1/fadeIn: how fast the fade-in ramps from 0 to 1.</summary>
        private const float InvFadeIn = 4f;
        /// <summary>
        /// BuildUniformData drops ripples aged 3 s or more. By then exp(-3) leaves about 5% of the
        /// start strength, before falloff.
        /// </summary>
        private const float MaxLife = 3.0f;

        /// <summary>
        /// A horizontal jump of 5 blocks or more within one scan lays no trail rings.
        /// </summary>
        private const double TeleportCut = 5.0;

        /// <summary>
        /// Written as the second value of each rp_b row: 4 for players, unclassified entities and
        /// fish, and 1 for boats and rafts.
        /// </summary>
        private const float InvEntitySharpness = 4f;
        /// <summary>
        /// How many blocks above a fish's feet FishAtSurface checks for a fluid level that is not
        /// full.
        /// </summary>
        private const int FishSurfaceLayers = 1;
        /// <summary>
        /// A fish ring's radius is multiplied by 0.45 when written out.
        /// </summary>
        private const float FishRingScale = 0.45f;

        /// <summary>Previous-in-water state carries the splash at water entry.</summary>
        private struct Track
        {
            /// <summary>
            /// Hull centre at the last scan, in world coordinates. The next scan measures movement
            /// from here.
            /// </summary>
            public double PrevX, PrevY, PrevZ;
            public bool PrevInWater;
            /// <summary>
            /// Horizontal distance travelled in water since the last trail ring. It stays below
            /// RingSpacing after each scan and resets to 0 whenever the entity leaves the water.
            /// </summary>
            public double DistAccum;
            /// <summary>
            /// Number of the last scan that saw this entity. EmitTick prunes tracks with an older
            /// number at the end of each scan.
            /// </summary>
            public int LastSeen;

            // Footprint, measured once.
            public float HalfWidth;
            public float HalfLength;
            // Hull centre relative to the entity position, in the hull's own frame
            // (x = beam, z = length). Boats are oriented, so this has to rotate.
            public float CenterXLocal;
            public float CenterZLocal;
            // Distance from the hull centre to the bow, where moving ripples spawn (>= 0).
            public float BowLead;

            // Amplitude scale, size vs RingSpacing, clamped to [0.5, EntrySplashMax].
            public float AmpScale;

            public RippleSource Source;
        }

        /// <summary>
        /// Keyed by EntityId. ProcessEntity creates an entry on first sighting, and EmitTick
        /// removes it when the entity is missing from a scan.
        /// </summary>
        private readonly Dictionary<long, Track> _tracks = new();
        /// <summary>
        /// Reused each scan to collect stale keys, because the dictionary cannot be changed while
        /// it is being enumerated.
        /// </summary>
        private readonly List<long> _pruneList = new();
        /// <summary>
        /// A single BlockPos that FluidWaterAt and FishAtSurface reuse for every probe.
        /// </summary>
        private readonly BlockPos _fluidPos = new(0, 0, 0);

        /// <summary>
        /// Live ripples occupy indices 0 to _count-1. They are in emission order, except where Emit
        /// has overwritten the oldest slot.
        /// </summary>
        private readonly Ripple[] _ripples;
        private int _count;

        /// <summary>
        /// Each ripple takes four floats per array. rp_a holds rebased x, y, z and ring radius;
        /// rp_b holds amplitude, ringK and two zeros.
        /// </summary>
        private readonly float[] _rpA;
        private readonly float[] _rpB;
        /// <summary>
        /// Number of rows written to the surface arrays by the last BuildUniformData, which is also
        /// how many rows WritePerFrame uploads.
        /// </summary>
        private int _uploadCount;

        /// <summary>Second buffers for the SSR shader.</summary>
        private readonly float[] _rpASsr;
        private readonly float[] _rpBSsr;
        private int _uploadCountSsr;

        /// <summary>
        /// Seconds accumulated from PrepareFrame deltas. Ripple Birth and age are both measured on
        /// this clock.
        /// </summary>
        private float _rpTime;
        private float _scanAccum;
        private int _scanId;

        /// <summary>Per-frame config cache: does either buffer need filling this frame?</summary>
        private bool _surfaceOn;
        private bool _ssrOn;

        /// <summary>
        /// All arrays are allocated once here at full capacity and never resized.
        /// </summary>
        public WaterRippleFeature(ICoreClientAPI api, Func<ConfigLoader> getConfig)
        {
            _capi = api;
            _getConfig = getConfig;
            _ripples = new Ripple[RpMax];
            _rpA = new float[RpMax * 4];
            _rpB = new float[RpMax * 4];
            _rpASsr = new float[RpMax * 4];
            _rpBSsr = new float[RpMax * 4];
        }

        public string Id => "waterripples";

        /// <summary>
        /// The feature stays enabled while ripples remain, even with the option off, so
        /// PrepareFrame keeps aging them until they expire. With both outputs off, no rows are
        /// written and both upload counts are zero.
        /// </summary>
        public bool IsEnabled(ConfigLoader c) => c.WaterRipples.Enabled || _count > 0;
        public GuiInterface Page => null;
        public void Register(ModContext ctx) { }
        public void Dispose() { }

        public EnumShaderProgram[] Targets => TargetPrograms;

        /// <summary>Ripple buffers for the SSR shader.</summary>

        public int SsrRippleCount => _uploadCountSsr;
        public float[] SsrRippleA => _rpASsr;
        public float[] SsrRippleB => _rpBSsr;

        private static readonly EnumShaderProgram[] TargetPrograms =
        {
            EnumShaderProgram.Chunkliquid
        };

        /// <summary>
        /// Chooses which configured intensity scales a ripple, and whether the fish ring scale and
        /// the ringK of 4 apply.
        /// </summary>
        private enum RippleSource : byte
        {
            /// <summary>Player / unclassified: Intensity.</summary>
            Entity,
            /// <summary>Boat: Boat Intensity.</summary>
            Boat,
            /// <summary>Raft: own Raft Intensity.</summary>
            Raft,
            /// <summary>Fish: own Fish Intensity plus a tighter ring.</summary>
            Fish,
        }


        /// <summary>
        /// Fills both buffers with the live ripples, dropping expired ones. Source-specific
        /// shaping: Boat/Raft/Fish gains, and Fish's tighter ring (0.45).
        /// </summary>
        private void BuildUniformData()
        {
            // If the foam player position or the camera position is missing, both counts are
            // zeroed and the ripple list is left untouched. Nothing is uploaded and nothing
            // expires that frame.
            var playerPos = _capi.Render?.ShaderUniforms?.PlayerPosForFoam;
            var cameraPos = _capi.World?.Player?.Entity?.CameraPos;
            if (playerPos == null || cameraPos == null)
            {
                _uploadCount = 0;
                _uploadCountSsr = 0;
                return;
            }

            WaterRippleConfig cfg = _getConfig().WaterRipples;
            // Negative intensities from the config are clamped to zero, which silences that source
            // instead of inverting its rings.
            float gPlayer = MathF.Max(0f, cfg.Intensity);
            float gBoat = MathF.Max(0f, cfg.BoatIntensity);
            float gRaft = MathF.Max(0f, cfg.RaftIntensity);
            float gFish = MathF.Max(0f, cfg.FishIntensity);

            // World -> rebased space: the same position minus the camera-eye passed as
            // playerPos, so every shader position is offset by this one constant.
            var ex = cameraPos.X - playerPos.X;
            var ey = cameraPos.Y - playerPos.Y;
            var ez = cameraPos.Z - playerPos.Z;

            int count = 0, countCaustic = 0, countSsr = 0;
            int i = 0;
            // Rows are read at index i and kept rows are written back at count, which never
            // exceeds i. Expired rows are therefore removed in one pass without overwriting rows
            // not yet read.
            while (i < _count)
            {
                Ripple rows = _ripples[i];
                float age = _rpTime - rows.Birth;
                if (age >= MaxLife)
                {
                    i++;
                    continue;
                }

                // Example: with Strength 1 and BaseRadius 0.3 at age 0.5 s, radius is 0.9 and
                // fadeIn is 1 after smoothstep. Amplitude is exp(-0.5) / (1 + 1.2*0.9) ≈ 0.61 /
                // 2.08 ≈ 0.29, before the source gain. At age 0.1 s, fadeIn is 0.4, which smooths
                // to 0.352.
                float radius = rows.BaseRadius + ExpandSpeed * age;
                float fadeIn = Math.Clamp(age * InvFadeIn, 0f, 1f);
                fadeIn = fadeIn * fadeIn * (3f - 2f * fadeIn);   // smoothstep
                float amp = rows.Strength * fadeIn * (float)Math.Exp(-age * InvTau)
                    / (1f + FalloffK * radius);

                // Source gain; the player path is Intensity.
                amp *= rows.Source switch
                {
                    RippleSource.Boat => gBoat,
                    RippleSource.Raft => gRaft,
                    RippleSource.Fish => gFish,
                    _ => gPlayer,
                };
                bool isFish = rows.Source == RippleSource.Fish;
                bool gained = rows.Source is RippleSource.Entity or RippleSource.Fish;
                // Entity and fish rows get ringK 4, and boat and raft rows get 1.
                float ringK = gained ? InvEntitySharpness : 1f;

                // The fish scale applies only to the radius written out. The amplitude above
                // already used the unscaled radius.
                float fRadius = isFish ? radius * FishRingScale : radius;
                // Values are narrowed to float only after the offset is subtracted, so the shader
                // receives small numbers around the rebased origin.
                float fx = (float)(rows.Wx - ex), fy = (float)(rows.Wy - ey), fz = (float)(rows.Wz - ez);

                // Both buffers get the same rows in the same order, so their counts match when
                // both outputs are on. A buffer whose output is off keeps a count of zero.
                if (_ssrOn)
                {
                    int o = countSsr * 4;
                    _rpASsr[o + 0] = fx; _rpASsr[o + 1] = fy; _rpASsr[o + 2] = fz; _rpASsr[o + 3] = fRadius;
                    _rpBSsr[o + 0] = amp; _rpBSsr[o + 1] = ringK; _rpBSsr[o + 2] = 0f; _rpBSsr[o + 3] = 0f;
                    countSsr++;
                }

                if (_surfaceOn)
                {
                    int o = countCaustic * 4;
                    _rpA[o + 0] = fx; _rpA[o + 1] = fy; _rpA[o + 2] = fz; _rpA[o + 3] = fRadius;
                    _rpB[o + 0] = amp; _rpB[o + 1] = ringK; _rpB[o + 2] = 0f; _rpB[o + 3] = 0f;
                    countCaustic++;
                }

                // Compact in place, preserving order.
                _ripples[count++] = rows;
                i++;
            }
            _count = count;
            _uploadCount = countCaustic;
            _uploadCountSsr = countSsr;
        }

        /// <summary>
        /// Reads the config every call, so mode and intensity changes take effect on the next
        /// frame. It also fills the arrays that WritePerFrame and the SSR properties hand out.
        /// </summary>
        public void PrepareFrame(float deltaTime, Provider frame, float envelope)
        {
            WaterRippleConfig cfg = _getConfig().WaterRipples;
            // The surface buffer is filled in every mode except Ssr, and the SSR buffer in every
            // mode except Surface. With Enabled off, neither is filled.
            _surfaceOn = cfg.Enabled && cfg.Mode != RippleMode.Ssr;
            _ssrOn = cfg.Enabled && cfg.Mode != RippleMode.Surface;

            _rpTime += deltaTime;
            _scanAccum += deltaTime;
            if (_scanAccum >= ScanInterval)
            {
                if (_surfaceOn || _ssrOn) EmitTick();
                // The accumulator is reset to zero instead of reduced by the interval. Overshoot
                // is dropped, and a scan never runs twice in one frame.
                _scanAccum = 0f;
            }

            // Cheap (<= RpMax rows); rebuilt every frame so the buffers stay fresh.
            BuildUniformData();
        }

        private void EmitTick()
        {
            IClientWorldAccessor world = _capi.World;
            EntityPlayer player = world?.Player?.Entity;
            if (world == null || player == null)
            {
                // Without a world or player, all tracks are discarded. Every entity then restarts
                // as a first sighting, with no splash.
                _tracks.Clear();
                return;
            }

            // Each scan gets a new id. ProcessEntity stamps it on every track it touches, which is
            // how the loop below finds unseen tracks.
            _scanId++;
            // The player is processed first and skipped inside the loop, so it is never handled
            // twice in one scan.
            ProcessEntity(player);

            double px = player.Pos.X;
            double py = player.Pos.Y;
            double pz = player.Pos.Z;
            long playerId = player.EntityId;

            foreach (Entity e in world.LoadedEntities.Values)
            {
                if (e.EntityId == playerId) continue;
                if (Math.Abs(e.Pos.X - px) > ScanHorRange) continue;
                if (Math.Abs(e.Pos.Z - pz) > ScanHorRange) continue;
                if (Math.Abs(e.Pos.Y - py) > ScanVertRange) continue;
                ProcessEntity(e);
            }

            // Entities that left range or were unloaded lose their track. If they come back, they
            // start over as a first sighting.
            _pruneList.Clear();
            foreach (var kv in _tracks)
                if (kv.Value.LastSeen != _scanId) _pruneList.Add(kv.Key);
            foreach (var key in _pruneList) _tracks.Remove(key);
        }

        /// <summary>
        /// FeetInLiquid is not set for every entity, so the fluid layer is probed at the
        /// feet's block and the block below it. Lava doesn't count as water.
        /// </summary>
        private bool FluidWaterAt(Entity e)
        {
            // Of the feet block and the block below it, the first that holds any fluid decides the
            // result. Non-lava fluid gives true and lava gives false. Example: with feet at Y
            // 64.2, block 64 is probed, then block 63.
            IBlockAccessor blocks = _capi.World?.BlockAccessor;
            if (blocks == null) return false;

            int bx = (int)Math.Floor(e.Pos.X);
            int by = (int)Math.Floor(e.Pos.Y);
            int bz = (int)Math.Floor(e.Pos.Z);
            for (int dy = 0; dy >= -1; dy--)
            {
                _fluidPos.Set(bx, by + dy, bz);
                Block fb = blocks.GetBlock(_fluidPos, BlockLayersAccess.Fluid);
                if (fb == null || fb.LiquidLevel <= 0) continue;
                return fb.LiquidCode != "lava";
            }
            return false;
        }

        /// <summary>
        /// Swimming at the surface: the block at the feet holds water (not lava) and the
        /// block above holds no fluid or less than a full level.
        /// </summary>
        private bool FishAtSurface(Entity e)
        {
            // Example: with feet at Y 62.5, block 62 must hold non-lava fluid. Block 63 must then
            // hold no fluid or a level below 7. A full block above gives false.
            IBlockAccessor blocks = _capi.World?.BlockAccessor;
            if (blocks == null) return false;

            int bx = (int)Math.Floor(e.Pos.X);
            int by = (int)Math.Floor(e.Pos.Y);
            int bz = (int)Math.Floor(e.Pos.Z);
            _fluidPos.Set(bx, by, bz);
            Block under = blocks.GetBlock(_fluidPos, BlockLayersAccess.Fluid);
            if (under == null || under.LiquidLevel <= 0 || under.LiquidCode == "lava") return false;

            // With FishSurfaceLayers at 1, this loop checks exactly one block.
            for (int dy = 1; dy <= FishSurfaceLayers; dy++)
            {
                _fluidPos.Set(bx, by + dy, bz);
                Block above = blocks.GetBlock(_fluidPos, BlockLayersAccess.Fluid);
                if (above == null || above.LiquidLevel < 7) return true;
            }
            return false;
        }

        /// <summary>
        /// Tracks one entity: an entry splash when it enters the water, and a ripple every
        /// RingSpacing blocks it moves through it, spawned at the bow.
        /// </summary>
        private void ProcessEntity(Entity e)
        {
            if (!_surfaceOn && !_ssrOn) return;

            bool isFish = IsFish(e);
            // A mounted rider never counts as in water, so a player in a boat adds no rings on top
            // of the boat's own.
            bool mounted = e is EntityAgent agent && agent.MountedOn != null;
            // Fish count as in water only at the surface. Other entities count when FeetInLiquid
            // is set outside lava, or when the block probe finds water.
            bool inWater = isFish
                ? FishAtSurface(e)
                : !mounted && ((e.FeetInLiquid && !e.InLava) || FluidWaterAt(e));

            // Returns a reference into the dictionary, so writes to t update the stored track
            // directly. The dictionary must not be changed while t is in use.
            ref Track t = ref CollectionsMarshal.GetValueRefOrAddDefault(_tracks, e.EntityId, out bool exists);
            if (!exists)
            {
                // A first sighting only stores the footprint, scale, bow lead and position. It
                // emits nothing, and because PrevInWater starts at the current state, an entity
                // first seen in water never splashes.
                ComputeFootprint(e, out t.HalfWidth, out t.HalfLength, out t.CenterXLocal, out t.CenterZLocal, out t.Source);
                // Example: a body 0.6 across gives 2*0.3/0.6 = 1, and the 0.4 minimum gives 0.67.
                // The 1.5 fallback half-length gives 5, which is clamped to 2.5.
                t.AmpScale = Math.Clamp(2f * Math.Max(t.HalfWidth, t.HalfLength) / RingSpacing, 0.5f, EntrySplashMax);
                float centerOffset = MathF.Sqrt(t.CenterXLocal * t.CenterXLocal + t.CenterZLocal * t.CenterZLocal);
                // Bow lead is the half-length minus the hull centre's distance from the entity
                // position, never below zero.
                t.BowLead = Math.Max(0f, t.HalfLength - centerOffset);
                HullCenter(e, in t, out t.PrevX, out t.PrevY, out t.PrevZ);
                t.PrevInWater = inWater;
                t.LastSeen = _scanId;
                return;
            }

            t.LastSeen = _scanId;
            HullCenter(e, in t, out double hx, out double hy, out double hz);
            // Out of water, the position is still updated, so re-entry measures movement and fall
            // speed from the last dry scan.
            if (!inWater)
            {
                t.DistAccum = 0.0;
                t.PrevX = hx;
                t.PrevY = hy;
                t.PrevZ = hz;
                t.PrevInWater = false;
                return;
            }

            double dx = hx - t.PrevX;
            double dz = hz - t.PrevZ;
            double dist = Math.Sqrt(dx * dx + dz * dz);
            double leadX = 0.0, leadZ = 0.0;
            // The lead points along this scan's horizontal motion, with length BowLead. Stationary
            // bodies and those with half-length 0.35 or less get none.
            if (dist > 0.0001 && t.HalfLength > 0.35f)
            {
                double leadScale = t.BowLead / dist;
                leadX = dx * leadScale;
                leadZ = dz * leadScale;
            }

            if (!t.PrevInWater)
            {
                // Example: dropping 0.3 blocks in one scan is 3 blocks/s, which gives min(2.5,
                // 0.75 + 3*0.18) = 1.29, times AmpScale.
                float fallSpeed = (float)Math.Max(0.0, t.PrevY - hy) / ScanInterval;
                float splash = Math.Min(EntrySplashMax, EntryBase + fallSpeed * SplashBoost) * t.AmpScale;
                Emit(hx + leadX, hy, hz + leadZ, splash, t.HalfWidth, _rpTime, t.Source);
            }

            // Larger jumps are teleports: no trail.
            if (dist < TeleportCut)
            {
                // On a teleport, DistAccum is left unchanged, and the entry splash above can still
                // fire.
                t.DistAccum += dist;
                while (t.DistAccum >= RingSpacing)
                {
                    t.DistAccum -= RingSpacing;
                    // f is the fraction of this scan's segment at which the spacing was reached.
                    // Example: 0.4 carried over plus a 1.0 move makes 1.4. The first ring leaves
                    // 0.8, so f = 0.2; the second leaves 0.2, so f = 0.8.
                    double f = dist > 1e-9 ? Math.Clamp((dist - t.DistAccum) / dist, 0.0, 1.0) : 1.0;
                    double rx = t.PrevX + dx * f + leadX;
                    double ry = t.PrevY + (hy - t.PrevY) * f;
                    double rz = t.PrevZ + dz * f + leadZ;
                    // Birth is moved back by the part of the interval after the crossing. A ring
                    // at f = 0.2 is 0.08 s older than one at f = 1, so it appears already grown.
                    float birth = _rpTime - (float)((1.0 - f) * ScanInterval);
                    Emit(rx, ry, rz, MoveStrength * t.AmpScale, t.HalfWidth, birth, t.Source);
                }
            }

            t.PrevX = hx;
            t.PrevY = hy;
            t.PrevZ = hz;
            t.PrevInWater = true;
        }

        /// <summary>
        /// The footprint: multi-box hulls (boats, rafts) from their collision boxes, else a
        /// fixed hull size; anything else from its collision/selection box, at least 0.4 across.
        /// </summary>
        private static void ComputeFootprint(Entity e, out float halfWidth, out float halfLength,
                                             out float centerX, out float centerZ, out RippleSource source)
        {
            // Entities with the multi-box physics behaviour are treated as hulls: a raft if the
            // code path contains raft, otherwise a boat.
            EntityBehaviorPassivePhysicsMultiBox multiBox = e.GetBehavior<EntityBehaviorPassivePhysicsMultiBox>();
            if (multiBox != null)
            {
                source = IsRaft(e) ? RippleSource.Raft : RippleSource.Boat;
                if (TryHullFootprint(multiBox, out halfWidth, out halfLength, out centerX, out centerZ))
                    return;
                halfWidth = 1.0f; halfLength = 1.5f;   // fallback hull size
                centerX = centerZ = 0f;
                return;
            }

            source = IsFish(e) ? RippleSource.Fish : RippleSource.Entity;
            centerX = centerZ = 0f;
            // Other entities get a round footprint with no centre offset. Its diameter is the
            // largest horizontal extent of the collision and selection boxes, and never less than
            // 0.4.
            float diameter = 0.4f;
            Cuboidf collision = e.CollisionBox;
            if (collision != null) diameter = Math.Max(diameter, Math.Max(collision.XSize, collision.ZSize));
            Cuboidf selection = e.SelectionBox;
            if (selection != null) diameter = Math.Max(diameter, Math.Max(selection.XSize, selection.ZSize));
            halfWidth = halfLength = diameter * 0.5f;
        }

        /// <summary>
        /// Hull centre -> world, rotating the local centre offset by the entity's yaw.
        /// </summary>
        private static void HullCenter(Entity e, in Track t,
                                       out double hx, out double hy, out double hz)
        {
            hx = e.Pos.X;
            hy = e.Pos.Y;
            hz = e.Pos.Z;
            // Entities with no centre offset skip the trigonometry and use their position as it
            // is.
            if (t.CenterXLocal == 0f && t.CenterZLocal == 0f) return;

            float yaw = e.Pos.Yaw;
            float cosYaw = MathF.Cos(yaw);
            float sinYaw = MathF.Sin(yaw);
            // At yaw 0, this subtracts the local X and Z offsets from the position.
            hx += -cosYaw * t.CenterXLocal - sinYaw * t.CenterZLocal;
            hz += sinYaw * t.CenterXLocal - cosYaw * t.CenterZLocal;
        }

        private static bool IsRaft(Entity e)
        {
            string path = e.Code?.Path;
            return path != null && path.Contains("raft", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsFish(Entity e)
        {
            // Matches any entity whose code path starts with fish, in any letter case.
            string path = e.Code?.Path;
            return path != null && path.StartsWith("fish", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The field lookup is resolved once per process. A failed lookup is cached as null, and
        /// after that TryHullFootprint always returns false.
        /// </summary>
        private static FieldInfo _multiBoxField;
        private static bool _multiBoxFieldResolved;

        /// <summary>All collision boxes joined into a bounding rect. OrigCollisionBoxes is
        /// reached by reflection.</summary>
        private static bool TryHullFootprint(EntityBehaviorPassivePhysicsMultiBox behavior,
                                             out float halfWidth, out float halfLength,
                                             out float centerX, out float centerZ)
        {
            halfWidth = halfLength = 0f;
            centerX = centerZ = 0f;
            try
            {
                if (!_multiBoxFieldResolved)
                {
                    _multiBoxField = typeof(EntityBehaviorPassivePhysicsMultiBox)
                        .GetField("OrigCollisionBoxes", BindingFlags.Instance | BindingFlags.NonPublic);
                    _multiBoxFieldResolved = true;
                }
                // Missing, non-array or empty values make ComputeFootprint fall back to its fixed
                // hull size.
                if (!(_multiBoxField?.GetValue(behavior) is Cuboidf[] boxes) || boxes.Length == 0)
                    return false;

                // The result is the axis-aligned rectangle covering all boxes, in the hull's local
                // frame. Its centre becomes the local offset that HullCenter later rotates.
                float minX = float.MaxValue, maxX = float.MinValue;
                float minZ = float.MaxValue, maxZ = float.MinValue;
                foreach (Cuboidf box in boxes)
                {
                    minX = Math.Min(minX, box.X1);
                    maxX = Math.Max(maxX, box.X2);
                    minZ = Math.Min(minZ, box.Z1);
                    maxZ = Math.Max(maxZ, box.Z2);
                }
                halfWidth = (maxX - minX) * 0.5f;
                halfLength = (maxZ - minZ) * 0.5f;
                centerX = (minX + maxX) * 0.5f;
                centerZ = (minZ + maxZ) * 0.5f;
                // A rectangle with zero width or length counts as failure.
                return halfWidth > 0f && halfLength > 0f;
            }
            catch
            {
                // Any reflection or read error also falls back to the fixed hull size.
                return false;
            }
        }

        /// <summary>World position, birth, strength, per-instance footprint and source.</summary>
        private struct Ripple
        {
            /// <summary>
            /// World positions stay in double. The shader offset is applied later, in
            /// BuildUniformData.
            /// </summary>
            public double Wx;
            public double Wy;
            public double Wz;
            public float Birth;
            /// <summary>
            /// Emit receives the entry splash or trail strength, already scaled by AmpScale.
            /// </summary>
            public float Strength;
            public float BaseRadius;      // per-instance footprint
            public RippleSource Source;
        }

        private void Emit(double wx, double wy, double wz, float strength,
                          float baseRadius, float birth, RippleSource source)
        {
            int slot;
            if (_count < RpMax)
            {
                slot = _count++;
            }
            else
            {
                // Full: replace the oldest by birth.
                slot = 0;
                // Ties keep the lowest index. Because trail rings are backdated, the replaced
                // ripple is the one with the earliest Birth, not necessarily the one written
                // first.
                for (int i = 1; i < _count; i++)
                    if (_ripples[i].Birth < _ripples[slot].Birth) slot = i;
            }
            _ripples[slot] = new Ripple
            {
                Wx = wx, Wy = wy, Wz = wz,
                Birth = birth, Strength = strength,
                BaseRadius = baseRadius,
                Source = source,
            };
        }

        public void WritePerFrame(IShaderProgram prog, EnumShaderProgram which, Provider frame, float envelope)
        {
            // Only programs that declare rp_count are touched. The count is written even when it
            // is zero, and the arrays only when rows exist. Only the surface arrays are uploaded
            // here.
            if (!prog.HasUniform("rp_count")) return;
            prog.Uniform("rp_count", _uploadCount);
            if (_uploadCount > 0)
            {
                prog.Uniforms4("rp_a", _uploadCount, _rpA);
                prog.Uniforms4("rp_b", _uploadCount, _rpB);
            }
        }

        /// <summary>
        /// There are no per-program values that stay fixed, so nothing is written here.
        /// </summary>
        public void WriteStatic(IShaderProgram prog, EnumShaderProgram which, Provider frame) { }
    }
}
