/*
 * Turns the cloud tiles a renderer keeps around the camera into occlusion values at world x/z. A
 * backend's TryCreate finds the weather system and the reflected fields, then Refresh reads the
 * current tiles and placement and passes them through Commit. Only after a true Refresh do
 * TileSize, CloudLayerY and the lookups reflect the current data. OcclusionAtWorld interpolates
 * four neighbouring tiles for the sun ray, CoverageAround takes a distance-weighted mean for sky
 * coverage, and GridOrigin hands the same placement to a renderer. Both backends convert a tile
 * with TileOcclusion; the cloud-map backend also exposes its texture and scans the shape's
 * vertical bounds.
 */
using System;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IxviBex.Core;

/// <summary>
/// Camera-relative snapshot of one render mode's current cloud data: per-tile
/// occlusion keyed to world x/z. Concrete backends hold the reflected references
/// into whatever structure their mode renders from.
/// </summary>
internal abstract class CloudTileGrid
{
    private protected readonly ICoreClientAPI Capi;
    private protected readonly WeatherSystemClient Weather;

    /// <summary>World blocks per tile.</summary>
    internal int TileSize { get; private set; }

    /// <summary>Tiles per grid side; the camera's tile is the center.</summary>
    internal int TileLength { get; private set; }

    /// <summary>World y the cloud layer renders at.</summary>
    internal double CloudLayerY { get; private set; }

    /// <summary>
    /// The centre tile is in tile units and the wind drift is in blocks; together they place tile
    /// index (half, half) at the camera, where half is TileLength / 2.
    /// </summary>
    private int _centerTileX, _centerTileZ;
    private double _windOffsetX, _windOffsetZ;

    protected CloudTileGrid(ICoreClientAPI capi, WeatherSystemClient weather)
    {
        Capi = capi;
        Weather = weather;
    }

    /// <summary>
    /// Pulls the latest committed tiles and grid placement from the backend.
    /// False when the backend hasn't committed usable tile data yet.
    /// </summary>
    internal abstract bool Refresh();

    /// <summary>
    /// Occlusion of the tile at index (ix, iz), or -1 when that slot is empty.
    /// </summary>
    private protected abstract float OcclusionAtIndex(int ix, int iz);

    /// <summary>
    /// Copies the committed camera-relative snapshot in: tile size and count, the
    /// center tile and the wind offset, plus the cloud layer height from the
    /// weather system's relative cloud level.
    /// False for invalid sizes, a missing center tile or a too-short tile array.
    /// </summary>
    private protected bool Commit(int tileSize, int tileLength, int tileArrayLength,
        Vec3i? centerTile, double windOffsetX, double windOffsetZ)
    {
        // A zero size or a missing centre tile means no usable data has been committed yet.
        if (tileSize <= 0 || tileLength <= 0 || centerTile == null) return false;
        // Tiles are read as a flat TileLength × TileLength array, so a shorter array could not
        // cover every index.
        if (tileArrayLength < tileLength * tileLength) return false;

        TileSize = tileSize;
        TileLength = tileLength;
        _centerTileX = centerTile.X;
        _centerTileZ = centerTile.Z;
        _windOffsetX = windOffsetX;
        _windOffsetZ = windOffsetZ;
        // CloudLevelRel is scaled by the world height; for example, 0.5 in a world 256 blocks high
        // puts the deck at 128.5.
        CloudLayerY = Weather.CloudLevelRel * Capi.World.BlockAccessor.MapSizeY + 0.5;
        return true;
    }

    /// <summary>
    /// World position of the grid's minimum corner, so a render pass can overlay
    /// tiles the same way sampling does.
    /// </summary>
    internal void GridOrigin(out double x, out double z)
    {
        // Half the grid's width in blocks; for example, 32 tiles of 50 blocks gives 800.
        double half = TileLength * 0.5 * TileSize;
        // Built from the same centre tile and wind offset that OcclusionAtWorld subtracts, so an
        // overlay follows the same drift as sampling.
        x = _centerTileX * (double)TileSize + _windOffsetX - half;
        z = _centerTileZ * (double)TileSize + _windOffsetZ - half;
    }

    /// <summary>
    /// Occlusion at a world x/z: bilinear in per-tile sample-point space so the
    /// reading is continuous across tile boundaries. -1 when out-of-range or any
    /// of the four participating tiles is empty.
    /// </summary>
    internal float OcclusionAtWorld(double worldX, double worldZ)
    {
        // fx is the position in tiles relative to the centre tile, with wind drift removed. For
        // example, with tile size 50, centre tile 10 and wind 20, world x 545 gives
        // (545-500-20)/50 = 0.5.
        double fx = (worldX - _centerTileX * (double)TileSize - _windOffsetX) / TileSize;
        double fz = (worldZ - _centerTileZ * (double)TileSize - _windOffsetZ) / TileSize;
        // Floor rather than truncation, so positions just below the centre on either axis land in
        // tile -1, not 0.
        int x0 = (int)Math.Floor(fx);
        int z0 = (int)Math.Floor(fz);

        // Tile indices are 0-based over the grid, not centre-relative.
        // So translate to that range.
        int half = TileLength / 2;
        int gx = x0 + half, gz = z0 + half;
        // Only the first corner is range-checked; the neighbour indices below are clamped instead.
        if (gx < 0 || gx >= TileLength || gz < 0 || gz >= TileLength) return -1f;

        // On the last row or column the neighbour clamps to the same tile, so the reading there is
        // that edge tile's value.
        int gx1 = Math.Min(gx + 1, TileLength - 1);
        int gz1 = Math.Min(gz + 1, TileLength - 1);
        float v00 = OcclusionAtIndex(gx, gz);
        float v10 = OcclusionAtIndex(gx1, gz);
        float v01 = OcclusionAtIndex(gx, gz1);
        float v11 = OcclusionAtIndex(gx1, gz1);
        // One empty corner makes the whole reading unavailable rather than pulling it toward zero.
        if (v00 < 0f || v10 < 0f || v01 < 0f || v11 < 0f) return -1f;

        // These are fractions within the tile. With fx 0.5 and neighbours of 0.2 and 0.6, the
        // bottom edge reads 0.2 + 0.4 × 0.5 = 0.4.
        float tx = (float)(fx - x0), tz = (float)(fz - z0);
        float bottom = v00 + (v10 - v00) * tx;
        float top = v01 + (v11 - v01) * tx;
        return bottom + (top - bottom) * tz;
    }

    /// <summary>Gather radius, in multiples of the camera's height above the deck in tiles.</summary>
    private const double CoverageReach = 3d;

    /// <summary>
    /// Weighted mean tile occlusion around a world x/z: each tile weighs 1 / q², where q is
    /// its squared 3D distance from the camera in tiles, within a radius that grows with height.
    /// -1 when no participating tile is populated.
    /// </summary>
    /// <param name="heightAbove">Camera's height above the deck, floored by the caller so the
    /// gather window never collapses to zero.</param>
    internal float CoverageAround(double worldX, double worldZ, double heightAbove)
    {
        double fx = (worldX - _centerTileX * (double)TileSize - _windOffsetX) / TileSize;
        double fz = (worldZ - _centerTileZ * (double)TileSize - _windOffsetZ) / TileSize;
        int x0 = (int)Math.Floor(fx);
        int z0 = (int)Math.Floor(fz);

        // In tiles, not blocks. G is the squared height term of the 3D distance:
        // the higher the camera above the deck, the flatter the falloff and the
        // wider the gather footprint.
        double r = heightAbove / TileSize;
        double G = r * r;

        // Gather is bounded by the reach and by the grid itself.
        int half = TileLength / 2;
        // For example, a camera 100 blocks above the deck with 50-block tiles gives r = 2, G = 4
        // and a reach of ceil(6) = 6 tiles, unless the grid's half-width is smaller.
        int limit = Math.Min((int)Math.Ceiling(CoverageReach * r), half);
        double limitSq = (double)limit * limit;

        double sum = 0d, weight = 0d;
        // The loops run one past limit on the high side because x0 and z0 are floors of fx and fz;
        // the circle test below trims the square to the reach.
        for (int dz = z0 - limit; dz <= z0 + limit + 1; dz++)
        {
            int gz = dz + half;
            if (gz < 0 || gz >= TileLength) continue;
            double ddz = dz - fz;
            for (int dx = x0 - limit; dx <= x0 + limit + 1; dx++)
            {
                int gx = dx + half;
                if (gx < 0 || gx >= TileLength) continue;
                double ddx = dx - fx;
                double hDist = ddx * ddx + ddz * ddz;
                // Horizontal circle measured from the exact sample point, not from a tile corner.
                if (hDist > limitSq) continue;
                float v = OcclusionAtIndex(gx, gz);
                if (v < 0f) continue;
                // Squared full 3D distance: the footprint widens with height,
                // so a tile far out still carries weight from high up.
                double q = G + hDist;
                // Inverse fourth power of the 3D distance. For example, with G = 4 the tile under
                // the camera (hDist 0) weighs 1/16, while one 2 tiles out (hDist 4) weighs 1/64, a
                // quarter as much; from higher up that ratio moves toward 1.
                double w = 1.0 / (q * q);
                sum += v * w;
                weight += w;
            }
        }

        // -1 when every tile in the window was out of range or empty.
        return weight > 0d ? (float)(sum / weight) : -1f;
    }

    /// <summary>Scale from a short-encoded tile channel to 0..1.</summary>
    private const float InvShortMax = 1.0f / 32767f;

    /// <summary>
    /// Tile occlusion: the tile's opaqueness, scaled down for thin tiles until the
    /// thickness reaches a tenth of its range.
    /// </summary>
    private protected static float TileOcclusion(short selfThickness, short cloudOpaqueness)
        => Math.Clamp(cloudOpaqueness * InvShortMax *
            Math.Min(1f, selfThickness * (10f / 32767f)), 0f, 1f);
}

/// <summary>
/// Legacy backend: reads the vanilla CloudRenderer's private tile array and its
/// committed state through reflection. TryCreate fails when either field can't
/// be found; Refresh fails while the renderer or its data is missing.
/// </summary>
internal sealed class LegacyCloudGrid : CloudTileGrid
{
    /// <summary>
    /// Reflected once in TryCreate and read on every Refresh.
    /// </summary>
    private readonly FieldInfo _tilesField, _committedField;
    /// <summary>
    /// Replaced on each Refresh; OcclusionAtIndex relies on a successful Refresh having set it.
    /// </summary>
    private CloudTile[]? _tiles;

    public LegacyCloudGrid(ICoreClientAPI capi, WeatherSystemClient weather,
        FieldInfo tilesField, FieldInfo committedField)
        : base(capi, weather)
    {
        _tilesField = tilesField;
        _committedField = committedField;
    }

    internal static LegacyCloudGrid? TryCreate(ICoreClientAPI capi)
    {
        // The client weather system owns the cloud renderer, so without it there is no backend.
        if (capi.ModLoader.GetModSystem<WeatherSystemBase>(true) is not WeatherSystemClient weather)
            return null;
        FieldInfo? tilesField = typeof(CloudRenderer).GetField("Tiles",
            BindingFlags.Instance | BindingFlags.NonPublic);
        FieldInfo? committedField = typeof(CloudRenderer).GetField("committedState",
            BindingFlags.Instance | BindingFlags.NonPublic);
        // If either private field is missing there is no grid, and ResolveGrid retries after its
        // delay.
        if (tilesField == null || committedField == null) return null;
        return new LegacyCloudGrid(capi, weather, tilesField, committedField);
    }

    internal override bool Refresh()
    {
        // Read on each refresh, so a renderer the weather system replaces is picked up.
        CloudRenderer? renderer = Weather.cloudRenderer;
        if (renderer == null) return false;
        _tiles = _tilesField.GetValue(renderer) as CloudTile[];
        // Short-circuits: the committed state is read only when tiles exist, and Commit runs only
        // when that state is a CloudTilesState.
        return _tiles != null &&
            _committedField.GetValue(renderer) is CloudTilesState committed &&
            Commit(renderer.CloudTileSize, renderer.CloudTileLength, _tiles.Length,
                committed.CenterTilePos, renderer.windOffsetX, renderer.windOffsetZ);
    }

    private protected override float OcclusionAtIndex(int ix, int iz)
    {
        // Flat index with x as the outer stride; empty slots are null and read as -1.
        CloudTile? tile = _tiles![ix * TileLength + iz];
        return tile != null ? TileOcclusion(tile.SelfThickness, tile.CloudOpaqueness) : -1f;
    }
}

/// <summary>
/// Cloud-map backend: reads the tiles, texture and committed state of the
/// FluffyClouds mod system's cloud map renderer.
/// </summary>
internal sealed class CloudMapGrid : CloudTileGrid
{
    private readonly FluffyClouds.FluffyCloudsModSystem _modSystem;
    private readonly FieldInfo _mapField;
    private FluffyClouds.CloudTile[]? _tiles;

    /// <summary>
    /// Texture id of the cloud map, set on each Refresh; TryGetCloudMap treats 0 or below as
    /// unavailable.
    /// </summary>
    internal int TextureMap { get; private set; }

    public CloudMapGrid(ICoreClientAPI capi, WeatherSystemClient weather,
        FluffyClouds.FluffyCloudsModSystem modSystem, FieldInfo mapField)
        : base(capi, weather)
    {
        _modSystem = modSystem;
        _mapField = mapField;
    }

    internal static CloudMapGrid? TryCreate(ICoreClientAPI capi)
    {
        if (capi.ModLoader.GetModSystem<WeatherSystemBase>(true) is not WeatherSystemClient weather)
            return null;
        if (capi.ModLoader.GetModSystem<FluffyClouds.FluffyCloudsModSystem>(true) is not FluffyClouds.FluffyCloudsModSystem modSystem)
            return null;

        // The renderer is only reachable through this private field.
        FieldInfo? mapField = typeof(FluffyClouds.FluffyCloudsModSystem).GetField("map",
            BindingFlags.Instance | BindingFlags.NonPublic);
        // Without this field the renderer can't be reached, so no grid is built.
        if (mapField == null) return null;

        return new CloudMapGrid(capi, weather, modSystem, mapField);
    }

    internal override bool Refresh()
    {
        // A map renderer that doesn't exist yet reads as no data.
        if (_mapField.GetValue(_modSystem) is not FluffyClouds.CloudRendererMap map) return false;
        _tiles = map.Tiles;
        // Set even when Commit then fails, but callers only use it after a true Refresh.
        TextureMap = map.TextureMap;
        // A missing committed state passes a null centre tile, which Commit rejects.
        return _tiles != null && Commit(map.CloudTileSize, map.CloudTileLength, _tiles.Length,
            map.committedState?.CenterTilePos, map.windOffsetX, map.windOffsetZ);
    }

    private protected override float OcclusionAtIndex(int ix, int iz)
    {
        FluffyClouds.CloudTile? tile = _tiles![ix * TileLength + iz];
        return tile != null ? TileOcclusion(tile.SelfThickness, tile.CloudOpaqueness) : -1f;
    }

    /// <summary>
    /// Relief an undulating tile adds to the shape bounds per unit of undulation,
    /// before the bounds' 25x scale.
    /// </summary>
    private const float UndulationSwing = 1.5f;

    /// <summary>
    /// Scans the committed tiles for the vertical extent of the cloud shape, as
    /// bounds relative to the deck in units of 50 blocks. <paramref name="anyCloud"/>
    /// is false when no tile carries visible or undulating cloud.
    /// </summary>
    internal void ScanShape(out float loMin, out float hiMax, out bool anyCloud)
    {
        loMin = 0f;
        hiMax = 0f;
        anyCloud = false;

        FluffyClouds.CloudTile?[]? tiles = _tiles;
        // Before any Refresh the bounds stay 0 and anyCloud stays false.
        if (tiles == null) return;

        for (int i = 0; i < tiles.Length; i++)
        {
            FluffyClouds.CloudTile? tile = tiles[i];
            if (tile == null) continue;

            // Skip tiles with neither visible cloud nor undulation; thin-cloud mode
            // afterwards reduces the depth.
            float selfThickness = tile.SelfThickness * (1f / 32767f);
            float undulation = tile.UndulatingCloudMode * (1f / 32767f);
            // The same opaqueness × thickness product as TileOcclusion, without the clamp,
            // compared against 0.001.
            if (tile.CloudOpaqueness * (1f / 32767f) * Math.Min(1f, 10f * selfThickness) <= 0.001f &&
                undulation <= 0.001f) continue;

            float thin = tile.ThinCloudMode * (1f / 32767f);
            float h = selfThickness - 0.1f;
            // Depth grows with the square of the thickness's distance from 0.1 and shrinks as thin
            // mode rises, reaching 0 at a thin value of one third or more.
            float depth = (500f - 500f * thin) * Math.Max(0f, 1f - 3f * thin) * h * h;
            float sag = 25f * UndulationSwing * undulation;

            // Bounds are offsets from the deck divided by 50; for example, a tile with no depth
            // and no undulation spans -0.25..0.25.
            float lo = (-12.5f - 0.05f * depth - sag) / 50f;
            float hi = (12.5f + depth + sag) / 50f;
            // The first counted tile seeds both bounds, so the starting zeros don't widen them.
            if (!anyCloud)
            {
                loMin = lo;
                hiMax = hi;
                anyCloud = true;
            }
            else
            {
                if (lo < loMin) loMin = lo;
                if (hi > hiMax) hiMax = hi;
            }
        }
    }
}
