/*
 * Builds one bounded, distance-ordered light list per frame from two sources. Collect clamps the
 * caps and records the player position as the search centre. It then passes each placed-scanner
 * source, and each shader point light unprojected to world space, through Offer. Offer filters by
 * minimum range and search radius and inserts nearest-first into separate scratch buffers. Held
 * lights may then be shifted sideways toward the brighter hand of their carrier, and Merge
 * interleaves the two sorted runs into the caller's array. The own-light test in the handheld pass
 * compares against the eye position last stored by SnapshotPlayer.
 */
using System;
using System.Buffers;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.DynamicShadows.Lights;

/// <summary>
/// Builds the per-frame light list. Lights come from two places:
///   - Placed: the sources found by the placed-block scanner around the player.
///   - Handheld: the engine's own per-frame point-light list, read back from
///     <c>capi.Render.ShaderUniforms</c> and unprojected from view to world space.
/// Each source is kept nearest-first up to its cap, and both runs are merged into one
/// distance-ordered set. Every stage writes into preallocated scratch, so steady capture
/// allocates nothing. The handheld path overwrites the first N entries of
/// <see cref="_handheld"/> each fill; the value is valid until the next Collect.
/// </summary>
internal sealed class LightCollector
{
    /// <summary>Own-eye distance threshold. A real reported source essentially never sits inside this
    /// radius of the own eye, so only the engine's extra own-eye light matches.</summary>
    private const double SelfMatchSq = 0.1 * 0.1;

    /// <summary>Half-size of the search box used to find the entity carrying a remote light.</summary>
    private const float CarrierSearch = 0.5f;

    /// <summary>
    /// Source of the placed lights: refreshed inside Collect, and fed chunk and block change
    /// notices through the pass-through members below.
    /// </summary>
    private readonly PlacedBlockScanner _scanner = new();

    // Per-fill scratch, owned once and rewritten every capture.
    private readonly double[] _invMv = Mat4d.Create();
    /// <summary>
    /// Homogeneous view-space position, with w set to 1, fed to the inverse model-view; _worldPos
    /// receives the product.
    /// </summary>
    private readonly double[] _viewPos = new double[4];
    private readonly Vec4d _worldPos = new();

    /// <summary>
    /// Each run holds at most 384 entries, and the caps passed to Collect are clamped to these
    /// lengths. Each keys array holds, at the same index, the squared distance from the search
    /// centre, kept ascending.
    /// </summary>
    private readonly ShadowLight[] _placed = new ShadowLight[384];
    private readonly double[] _placedKeys = new double[384];
    private readonly ShadowLight[] _handheld = new ShadowLight[384];
    private readonly double[] _handheldKeys = new double[384];

    /// <summary>Candidate under construction for the handheld loop, so a light that then fails the
    /// radius test leaves nothing behind.</summary>
    private ShadowLight _candidate;

    // Search centre for the offer step, captured once per fill.
    private double _px, _py, _pz;
    /// <summary>
    /// Squared search radius used by Offer, from the clamped 32 to 384 radius; for example, a
    /// radius of 100 gives 10000.
    /// </summary>
    private double _radiusSq;

    /// <summary>Own eye position, read once per snapshot and used to recognise the engine's
    /// own-eye light.</summary>
    private double _selfX, _selfY, _selfZ;
    /// <summary>
    /// False when no player entity existed at the last snapshot, which makes IsSelfLight return
    /// false for every light.
    /// </summary>
    private bool _selfValid;

    /// <summary>
    /// Reused probe point for the carrier search, so ShiftToHands creates no vector per light.
    /// </summary>
    private readonly Vec3d _probe = new();

    /// <summary>
    /// Carrier filter: only agents whose two hands differ in light level qualify, which is the same
    /// condition ShiftToHands needs before it moves a light.
    /// </summary>
    private static readonly ActionConsumable<Entity> IsLitAgent = e => e is EntityAgent a && HandSide(a) != 0f;

    /// <summary>
    /// Own-eye snapshot. Marks the snapshot invalid when there is no player entity.
    /// </summary>
    internal void SnapshotPlayer(ClientMain game)
    {
        // Height is taken as InternalY, the same axis Collect reads for the search centre.
        EntityPos pos = game.EntityPlayer?.Pos;
        _selfValid = pos is not null;

        if (pos is null)
        {
            // The previous eye coordinates stay in the fields but are ignored while _selfValid is
            // false.
            return;
        }

        _selfX = pos.X;
        _selfY = pos.InternalY;
        _selfZ = pos.Z;
    }

    // Pass-through to the scanner.
    internal void InvalidateChunk(int chunkX, int chunkY, int chunkZ) => _scanner.InvalidateChunk(chunkX, chunkY, chunkZ);
    internal void RecordBlockChange(int x, int y, int z) => _scanner.RecordBlockChange(x, y, z);

    /// <summary>
    /// Collects from both sources, keeps the nearest <paramref name="placedCap"/> /
    /// <paramref name="handheldCap"/>, and writes one distance-ordered set into
    /// <paramref name="outLights"/>. Returns the count written.
    /// </summary>
    internal int Collect(ICoreClientAPI capi, ClientMain game, double[] modelViewAtFill, float heightOffset, float handSideOffset, int placedCap, int handheldCap, int searchRadius, ShadowLight[] outLights)
    {
        // A negative cap clamps to 0 and disables that source; an oversized cap clamps to 384.
        placedCap = Math.Clamp(placedCap, 0, _placed.Length);
        handheldCap = Math.Clamp(handheldCap, 0, _handheld.Length);
        // Only the Offer test uses the clamped radius: 16 becomes 32, and 500 becomes 384.
        double radius = Math.Clamp(searchRadius, DynamicShadowsConfig.MinRadiusBlocks, DynamicShadowsConfig.MaxRadiusBlocks);
        _radiusSq = radius * radius;
        EntityPos pos = game.EntityPlayer?.Pos;

        // Without a player there is no search centre, so nothing is collected and outLights is
        // left untouched.
        if (pos is null)
        {
            return 0;
        }

        _px = pos.X;
        _py = pos.InternalY;
        _pz = pos.Z;

        int placedCount = 0;
        int handheldCount = 0;

        // The scan runs only when the placed layer has room for at least one light.
        if (placedCap > 0)
        {
            // Refresh runs before Sources and Count are read, and Count is bounded by the array
            // length before indexing.
            _scanner.Refresh(capi, game, _px, _py, _pz, searchRadius);
            ShadowLight[] all = _scanner.Sources;
            int n = Math.Min(_scanner.Count, all.Length);

            for (int i = 0; i < n; i++)
            {
                Offer(_placed, _placedKeys, ref placedCount, placedCap, in all[i]);
            }
        }

        if (handheldCap > 0)
        {
            // The handheld pass returns its own count and writes only the handheld buffers.
            handheldCount = CollectHandheld(capi, modelViewAtFill, heightOffset, handheldCap);

            if (handSideOffset > 0f)
            {
                // Shifting happens after selection, so the distance keys still reflect the
                // engine's positions rather than the shifted ones.
                ShiftToHands(capi, game, heightOffset, handSideOffset, handheldCount);
            }
        }

        // When neither cap admits anything, both counts are zero and Merge writes nothing.
        return Merge(placedCount, handheldCount, outLights);
    }

    /// <summary>
    /// Reads the engine's point lights from the shader uniforms, unprojects each from view space
    /// with the inverse model-view, and offers the non-black ones as handheld lights.
    /// </summary>
    private int CollectHandheld(ICoreClientAPI capi, double[] modelViewAtFill, float heightOffset, int handheldCap)
    {
        // Missing render state or uniform arrays leave nothing to read back, so zero lights are
        // returned.
        DefaultShaderUniforms uniforms = capi.Render?.ShaderUniforms;
        if (uniforms?.PointLights3 is null || uniforms.PointLightColors3 is null)
        {
            return 0;
        }

        // Each light takes three floats in both arrays, so the count is bounded by the reported
        // count and by the shorter array divided by three. For example, PointLightsCount 10 with
        // 24-float arrays gives 8.
        int srcCount = Math.Min(uniforms.PointLightsCount, Math.Min(uniforms.PointLights3.Length, uniforms.PointLightColors3.Length) / 3);
        if (srcCount <= 0) return 0;

        // Without an invertible model-view there is no basis for unprojecting this frame's lights.
        if (Mat4d.Invert(_invMv, modelViewAtFill) == null) return 0;

        int count = 0;
        for (int i = 0; i < srcCount; i++)
        {
            // Each light's colour is a triple of channel intensities. Its vector length becomes
            // the range, capped at 25, and is also the divisor for brightness.
            float r = uniforms.PointLightColors3[3 * i];
            float gr = uniforms.PointLightColors3[3 * i + 1];
            float b = uniforms.PointLightColors3[3 * i + 2];

            // RGB sum is monotonic in every term, so this rejects the black rows without a sqrt.
            if (r + gr + b < 0.02f) continue;

            // The colour (3, 4, 0) gives max 5, so Range is 5 and Bright is 7/15, about 0.47.
            float max = MathF.Sqrt(r * r + gr * gr + b * b);
            if (max <= 0.0001f) continue;

            _viewPos[0] = uniforms.PointLights3[3 * i];
            _viewPos[1] = uniforms.PointLights3[3 * i + 1];
            _viewPos[2] = uniforms.PointLights3[3 * i + 2];
            _viewPos[3] = 1;
            // A near-zero resulting w would make the perspective divide unusable, so that light is
            // skipped.
            Mat4d.MulWithVec4(_invMv, _viewPos, _worldPos);
            if (Math.Abs(_worldPos.W) < 1e-9) continue;

            _candidate.WorldX = _worldPos.X / _worldPos.W;
            // The un-offset height is kept for the own-eye match, while the stored height includes
            // heightOffset.
            double linkY = _worldPos.Y / _worldPos.W;
            _candidate.WorldY = linkY + heightOffset;
            _candidate.WorldZ = _worldPos.Z / _worldPos.W;
            _candidate.IsOwn = IsSelfLight(_candidate.WorldX, linkY, _candidate.WorldZ);
            _candidate.Range = MathF.Min(25f, max);
            // Bright is the channel mean over the length: about 0.58 for pure white at any
            // intensity, and 1/3 for a single channel.
            _candidate.Bright = (r + gr + b) / (3f * max);
            // Placed set to false makes Offer apply the minimum range for non-placed lights.
            _candidate.Placed = false;

            // Insert stores a copy of the struct, so rewriting _candidate on the next pass leaves
            // kept entries unchanged.
            Offer(_handheld, _handheldKeys, ref count, handheldCap, in _candidate);
        }
        return count;
    }

    /// <summary>
    /// Moves each handheld light sideways toward the hand that carries the brighter light source.
    /// The carrier is the own player for the own light, otherwise the nearest lit agent. Lights
    /// with no carrier, or equal emission in both hands, are left where the engine put them.
    /// </summary>
    private void ShiftToHands(ICoreClientAPI capi, ClientMain game, float heightOffset, float sideOffset, int count)
    {
        EntityAgent me = game.EntityPlayer;
        IClientPlayer player = capi.World.Player;
        // An own light in first person follows the view yaw; every other carrier uses body yaw.
        bool firstPerson = player != null && player.CameraMode == EnumCameraMode.FirstPerson;

        for (int i = 0; i < count; i++)
        {
            // The light is changed in place through a ref, so Merge later copies out the shifted
            // position.
            ref ShadowLight light = ref _handheld[i];

            // The probe subtracts heightOffset to search at the engine's height, inside a
            // 0.5-block box, and accepts only agents whose hands differ in light level.
            EntityAgent agent = light.IsOwn
                ? me
                : game.GetNearestEntity(_probe.Set(light.WorldX, light.WorldY - heightOffset, light.WorldZ), CarrierSearch, CarrierSearch, IsLitAgent) as EntityAgent;
            if (agent is null) continue;

            float side = HandSide(agent);
            if (side == 0f) continue;

            double yaw = light.IsOwn && firstPerson ? agent.Pos.Yaw : agent.BodyYaw;
            // d is positive when the right hand is brighter and negative when the left is. With
            // yaw 0, side 1 and offset 0.3, X drops by 0.3 and Z is unchanged.
            double d = side * sideOffset;
            light.WorldX -= Math.Cos(yaw) * d;
            light.WorldZ += Math.Sin(yaw) * d;
        }
    }

    /// <summary>
    /// True when the light sits at the own player's snapshotted eye position.
    /// </summary>
    private bool IsSelfLight(double x, double y, double z)
    {
        // The squared distance is compared with 0.01, which means within 0.1 blocks of the stored
        // eye.
        if (!_selfValid) return false;

        double dx = _selfX - x;
        double dy = _selfY - y;
        double dz = _selfZ - z;
        return dx * dx + dy * dy + dz * dz < SelfMatchSq;
    }

    // 1 when the right hand emits more light, -1 when the left does, 0 when they are equal.
    private static float HandSide(EntityAgent agent)
    {
        IBlockAccessor blocks = agent.World.BlockAccessor;
        int right = LightLevel(agent.RightHandItemSlot, blocks);
        int left = LightLevel(agent.LeftHandItemSlot, blocks);
        if (right == left) return 0f;
        return right > left ? 1f : -1f;
    }

    private static int LightLevel(ItemSlot slot, IBlockAccessor blocks)
    {
        // The third HSV byte is the level; an empty slot, missing collectible or null HSV counts
        // as 0.
        ItemStack stack = slot?.Itemstack;
        byte[] hsv = stack?.Collectible?.GetLightHsv(blocks, null, stack);
        return hsv?[2] ?? 0;
    }

    /// <summary>Two-pointer merge, each run already distance-ordered; ties go to the placed run.</summary>
    private int Merge(int placedCount, int handheldCount, ShadowLight[] outLights)
    {
        // Output is capped by outLights.Length, so with a short array the farthest lights in
        // merged order are dropped.
        int cap = outLights.Length;
        int p = 0;
        int h = 0;
        int count = 0;

        while (count < cap && (p < placedCount || h < handheldCount))
        {
            // Placed keys [4, 9] with handheld keys [4, 5] yield placed 4, handheld 4, handheld 5,
            // then placed 9.
            bool takePlaced = h >= handheldCount || (p < placedCount && _placedKeys[p] <= _handheldKeys[h]);
            outLights[count++] = takePlaced ? _placed[p++] : _handheld[h++];
        }
        return count;
    }

    // Rejects lights whose range is at or below the minimum for their kind, and lights outside the
    // search radius; the rest are inserted nearest-first.
    private void Offer(ShadowLight[] target, double[] keys, ref int count, int cap, in ShadowLight light)
    {
        // A light whose range sits exactly at its kind's floor is rejected as well.
        if (light.Range <= CubeGeometry.MinRangeFor(light.Placed)) return;

        double dx = light.WorldX - _px;
        double dy = light.WorldY - _py;
        double dz = light.WorldZ - _pz;
        // The squared distance serves both as the radius test and as the sort key, so no square
        // root is taken.
        double key = dx * dx + dy * dy + dz * dz;

        if (key > _radiusSq) return;

        NearestFirst.Insert(target, keys, ref count, cap, in light, key);
    }
}
