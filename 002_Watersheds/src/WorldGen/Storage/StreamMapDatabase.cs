/*
 * Keeps generated stream maps in a SQLite table keyed by scale name and drain chunk X and Z, and
 * converts the maps to and from protobuf records. StreamMapDatabase gives each thread its own open
 * connection through a ThreadLocal. Its constructor sets WAL mode and creates the table, every
 * read and write is wrapped in a short retry on transient lock errors, and Dispose closes every
 * thread's connection. StreamMapDiskConverter turns a map into a StreamMapDiskRecord byte array
 * for Store and rebuilds the map from Retrieve's bytes. It returns null whenever the record's
 * schema version, scale or map dimensions no longer match the running configuration.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using Microsoft.Data.Sqlite;
using Vintagestory.API.Common;
using Watersheds.WorldGen.Coordinates;
using Watersheds.WorldGen.Storage.ProtoBufContainers;
using Watersheds.WorldGen.StreamSystems.StreamMapping;

namespace Watersheds.WorldGen.Storage;

public class StreamMapDatabase : IDisposable
{
	private readonly string dbPath;
	private readonly string connectionString;
	private readonly ICoreAPI api;
	/// <summary>
	/// Created with trackAllValues set to true, which Dispose needs so that Values can list the
	/// connection of every thread that used this database.
	/// </summary>
	private readonly ThreadLocal<SqliteConnection> threadLocalConnection;

	public StreamMapDatabase(ICoreAPI api, string databaseName = "StreamMaps.sqlite")
	{
		this.api = api;
		string modDataPath = api.GetOrCreateDataPath(System.IO.Path.Combine("ModData", api.World.SavegameIdentifier, "Watersheds"));
		dbPath = System.IO.Path.Combine(modDataPath, databaseName);
		connectionString = $"Data Source={dbPath};Cache=Shared;Pooling=true;";
		// No connection is opened here; CreateAndOpenConnection runs lazily the first time each
		// thread reads Value.
		threadLocalConnection = new ThreadLocal<SqliteConnection>(CreateAndOpenConnection, true);
		SetupTable();
	}

	private SqliteConnection CreateAndOpenConnection()
	{
		SqliteConnection connection = new(connectionString);
		connection.Open();
		using SqliteCommand pragmaCommand = new(SqliteAccessPolicy.PerConnectionPragmas, connection);
		pragmaCommand.ExecuteNonQuery();
		return connection;
	}

	/// <summary>
	/// A thread always gets the same open connection back. After Dispose, reading Value throws
	/// ObjectDisposedException.
	/// </summary>
	private SqliteConnection GetConnection() => threadLocalConnection.Value;

	private void SetupTable()
	{
		try
		{
			// This connection is not disposed here because the ThreadLocal owns it and later calls
			// on the constructing thread reuse it.
			SqliteConnection connection = GetConnection();

			// Set WAL mode for better concurrency - this is database-level and persistent
			using (SqliteCommand walCommand = new("PRAGMA journal_mode=WAL;", connection))
			{
				walCommand.ExecuteNonQuery();
			}

			// Set synchronous mode to NORMAL for better performance while maintaining safety
			using (SqliteCommand syncCommand = new("PRAGMA synchronous=NORMAL;", connection))
			{
				syncCommand.ExecuteNonQuery();
			}

			// Create stream map table
			using SqliteCommand command = new(@"CREATE TABLE IF NOT EXISTS StreamMapData (
                    Scale TEXT NOT NULL DEFAULT 'small',
                    DrainX INTEGER,
                    DrainZ INTEGER,
                    Data BLOB,
                    PRIMARY KEY (Scale, DrainX, DrainZ)
                )", connection);
			command.ExecuteNonQuery();
		}
		catch (Exception ex)
		{
			api.Logger.Error("WatershedsMod: Failed to create stream map database connection: " + ex.Message);
			throw;
		}
	}

	private T ExecuteWithRetry<T>(Func<SqliteConnection, T> operation)
	{
		// Unlike a fresh-connection-per-attempt scheme, all three attempts reuse this thread's
		// single connection.
		SqliteConnection connection = GetConnection();
		const int maxRetries = 3;

		for (int attempt = 0; attempt < maxRetries; attempt++)
		{
			try
			{
				return operation(connection);
			}

			// Transient lock error: brief bounded wait and retry.
			catch (SqliteException ex) when (SqliteAccessPolicy.IsTransientLockError(ex))
			{
				// The third transient failure is rethrown unlogged, and other exceptions are
				// logged and rethrown at once. This gives at most two 25 ms waits.
				if (attempt == maxRetries - 1) throw;
				Thread.Sleep(25);
			}

			// On other exceptions, break out and rethrow
			catch (Exception ex)
			{
				api.Logger.Error($"StreamMap database operation failed: {ex.Message}");
				throw;
			}
		}

		// Reached only if the loop ends without returning or throwing, which the branches above do
		// not allow.
		throw new InvalidOperationException("StreamMap database operation failed after multiple attempts");
	}

	/// <summary>
	/// Disposes all thread-local database connections
	/// </summary>
	public void Dispose()
	{
		// Each connection's disposal errors are swallowed, so one failed close cannot stop the
		// others from closing or the ThreadLocal from being disposed.
		if (threadLocalConnection != null)
		{
			// Dispose all connections that were created for each thread
			foreach (SqliteConnection? conn in threadLocalConnection.Values)
			{
				try
				{
					conn?.Dispose();
				}
				catch
				{
					// Ignore disposal errors
				}
			}

			threadLocalConnection.Dispose();
		}
	}

	/// <summary>
	/// The scale strings form part of the primary key, so Store and Retrieve must use the same
	/// literal, and one drain can hold separate small, large and massive maps.
	/// </summary>
	public void StoreSmall((int DrainX, int DrainZ) drainCoordinate, byte[] data) => Store(drainCoordinate, data, "small");
	public byte[] RetrieveSmall((int DrainX, int DrainZ) drainCoordinate) => Retrieve(drainCoordinate, "small");

	public void StoreLarge((int DrainX, int DrainZ) drainCoordinate, byte[] data) => Store(drainCoordinate, data, "large");
	public byte[] RetrieveLarge((int DrainX, int DrainZ) drainCoordinate) => Retrieve(drainCoordinate, "large");

	public void StoreMassive((int DrainX, int DrainZ) drainCoordinate, byte[] data) => Store(drainCoordinate, data, "massive");
	public byte[] RetrieveMassive((int DrainX, int DrainZ) drainCoordinate) => Retrieve(drainCoordinate, "massive");

	/// <summary>
	/// INSERT OR REPLACE on (Scale, DrainX, DrainZ) overwrites an existing map for that drain and
	/// scale; the true result only satisfies the generic ExecuteWithRetry.
	/// </summary>
	private void Store((int DrainX, int DrainZ) drainCoordinate, byte[] data, string scale)
	{
		ExecuteWithRetry(connection =>
		{
			using SqliteCommand command = new(@"INSERT OR REPLACE INTO StreamMapData (Scale, DrainX, DrainZ, Data)
                  VALUES (@Scale, @X, @Z, @Data)", connection);

			command.Parameters.AddWithValue("@Scale", scale);
			command.Parameters.AddWithValue("@X", drainCoordinate.DrainX);
			command.Parameters.AddWithValue("@Z", drainCoordinate.DrainZ);
			command.Parameters.AddWithValue("@Data", data);
			command.ExecuteNonQuery();
			return true;
		});
	}

	/// <summary>
	/// Clears all entries from the stream map data database table.
	/// </summary>
	public void ClearAll()
	{
		// Deletes rows of every scale at once, not just one.
		ExecuteWithRetry(connection =>
		{
			using SqliteCommand command = new("DELETE FROM StreamMapData", connection);
			command.ExecuteNonQuery();
			return true;
		});
	}

	private byte[] Retrieve((int DrainX, int DrainZ) drainCoordinate, string scale)
	{
		return ExecuteWithRetry(connection =>
		{
			using SqliteCommand command = new(@"SELECT Data FROM StreamMapData
                  WHERE Scale = @Scale AND DrainX = @X AND DrainZ = @Z", connection);

			command.Parameters.AddWithValue("@Scale", scale);
			command.Parameters.AddWithValue("@X", drainCoordinate.DrainX);
			command.Parameters.AddWithValue("@Z", drainCoordinate.DrainZ);
			using SqliteDataReader reader = command.ExecuteReader();
			// Returns null when no row matches or when the blob is NULL.
			return reader.Read() ? (!reader.IsDBNull(0) ? (byte[])reader[0] : null) : null;
		});
	}
}

/// <summary>
/// Converts stream maps to and from their protobuf disk records.
/// </summary>
internal static class StreamMapDiskConverter
{
	/// <summary>
	/// Written into every record and compared exactly on load, so raising it makes every stored map
	/// deserialize to null.
	/// </summary>
	private const int SCHEMA_VERSION = 11;

	/// <summary>
	/// The drain coordinate stored as the row key in the record comes from the main stream's drain
	/// chunk coordinate. The current block-columns-per-pixel setting is recorded so that a later
	/// load can detect a configuration change.
	/// </summary>
	public static byte[] SerializeSmall(SmallStreamMap streamMap)
		=> Vintagestory.API.Util.SerializerUtil.Serialize(BuildRecord(streamMap, ChunkScale.Small,
			streamMap.MainStream.MainStreamDrainChunkCoordinate.X,
			streamMap.MainStream.MainStreamDrainChunkCoordinate.Z,
			Config.WatershedsConfigAccess.STREAM_MAP_BLOCK_COLUMNS_PER_PIXEL));

	public static byte[] SerializeLarge(LargeStreamMap streamMap)
		=> Vintagestory.API.Util.SerializerUtil.Serialize(BuildRecord(streamMap, ChunkScale.Large,
			streamMap.MainStream.MainStreamDrainChunkCoordinate.X,
			streamMap.MainStream.MainStreamDrainChunkCoordinate.Z,
			Config.WatershedsConfigAccess.STREAM_MAP_BLOCK_COLUMNS_PER_PIXEL));

	public static byte[] SerializeMassive(MassiveStreamMap streamMap)
		=> Vintagestory.API.Util.SerializerUtil.Serialize(BuildRecord(streamMap, ChunkScale.Massive,
			streamMap.MainStream.MainStreamDrainChunkCoordinate.X,
			streamMap.MainStream.MainStreamDrainChunkCoordinate.Z,
			Config.WatershedsConfigAccess.STREAM_MAP_BLOCK_COLUMNS_PER_PIXEL));

	public static SmallStreamMap DeserializeSmall(byte[] bytes)
	{
		StreamMapDiskRecord record = Vintagestory.API.Util.SerializerUtil.Deserialize<StreamMapDiskRecord>(bytes);
		if (record == null) return null;
		// A record is rejected if its schema version differs or if it was written for another
		// scale, for example large bytes passed to DeserializeSmall.
		if (record.SchemaVersion != SCHEMA_VERSION || record.ScaleId != ChunkScale.Small.StableId()) return null;
		// Rejects maps generated under different size or resolution settings, because their pixel
		// grids no longer line up with the current ones.
		if (!RecordMatchesCurrentConfig(record, ChunkScale.Small)) return null;
		// The drain chunk coordinate is rebuilt from the stored integers in the scale's own
		// coordinate type.
		SmallChunkMapCoordinate coordinate = new(record.DrainX, record.DrainZ);
		MainStreamMap<SmallChunkMapCoordinate> main = BuildMainStream(record, coordinate);
		if (main == null) return null;
		return new SmallStreamMap(main);
	}

	public static LargeStreamMap DeserializeLarge(byte[] bytes)
	{
		StreamMapDiskRecord record = Vintagestory.API.Util.SerializerUtil.Deserialize<StreamMapDiskRecord>(bytes);
		if (record == null) return null;
		if (record.SchemaVersion != SCHEMA_VERSION || record.ScaleId != ChunkScale.Large.StableId()) return null;
		if (!RecordMatchesCurrentConfig(record, ChunkScale.Large)) return null;
		LargeChunkMapCoordinate coordinate = new(record.DrainX, record.DrainZ);
		MainStreamMap<LargeChunkMapCoordinate> main = BuildMainStream(record, coordinate);
		if (main == null) return null;
		return new LargeStreamMap(main);
	}

	public static MassiveStreamMap DeserializeMassive(byte[] bytes)
	{
		StreamMapDiskRecord record = Vintagestory.API.Util.SerializerUtil.Deserialize<StreamMapDiskRecord>(bytes);
		if (record == null) return null;
		if (record.SchemaVersion != SCHEMA_VERSION || record.ScaleId != ChunkScale.Massive.StableId()) return null;
		if (!RecordMatchesCurrentConfig(record, ChunkScale.Massive)) return null;
		MassiveChunkMapCoordinate coordinate = new(record.DrainX, record.DrainZ);
		MainStreamMap<MassiveChunkMapCoordinate> main = BuildMainStream(record, coordinate);
		if (main == null) return null;
		return new MassiveStreamMap(main);
	}

	private static StreamMapDiskRecord BuildRecord<TCoordinate>(StreamMap<TCoordinate> streamMap, ChunkScale scale, int drainX, int drainZ, int blockColumnsPerPixel)
		where TCoordinate : Coordinates.IChunkCoordinate
	{
		MainStreamMap<TCoordinate> main = streamMap.MainStream;
		// IsLargeScale is true only for Large, and the scale is also kept as ScaleId, which the
		// deserializers check. Layers that are not StreamMapLayerCompressed are stored as null.
		// Negative infinity for ParentConnectionBedFloor is written as 0f, and BuildMainStream
		// turns 0f back into negative infinity, so a floor of exactly 0f also loads as negative
		// infinity.
		return new StreamMapDiskRecord
		{
			SchemaVersion = SCHEMA_VERSION,
			DrainX = drainX,
			DrainZ = drainZ,
			IsLargeScale = scale == ChunkScale.Large,
			ScaleId = scale.StableId(),
			WidthPixels = main.WidthPixels,
			HeightPixels = main.HeightPixels,
			MaxStreamSizeInChunks = main.MaxStreamSizeInChunks,
			BlockColumnsPerPixel = blockColumnsPerPixel,
			IsRiverDrainStream = main.IsRiverDrainStream,
			BraidedStreamEnabled = main.BraidedStreamEnabled,
			MeanderingEnabled = main.MeanderingEnabled,
			MeanderDirectionFlipped = main.MeanderDirectionFlipped,
			Proximity = ToLayerRecord(main.Proximity),
			PositionRatio = ToLayerRecord(main.PositionRatio),
			ChunkPointCount = main.ChunkPointCount,
			ChunkPointPixelsXY = FlattenVector2Array(main.GetChunkPointDebugPixels()),
			MainStreamMouthFadeAlpha = ToLayerRecord(main.StreamMouthFade),
			BedHistoricalPathIndex = ToLayerRecord(main.BedHistoricalPathIndex),
			CurvePointsXY = FlattenVector2Array(main.CurvePoints),
			CurvePointDistancesToEnd = main.CurvePointDistancesToEnd,
			CurvePointSmoothedSlopeDisplacements = main.CurvePointSmoothedSlopeDisplacements,
			CurvePointSmoothedHeightDifferences = main.CurvePointSmoothedHeightDifferences,
			CurvePointRawTerrainHeights = main.CurvePointRawTerrainHeights,
			CurvePointPoolDepths = main.CurvePointPoolDepths,
			SectionBedWidthBoosts = main.SectionBedWidthBoosts,
			HistoricalCurvePointsXY = FlattenHistoricalCurves(main.HistoricalCurvePoints),
			ParentConnectionBedFloor = float.IsNegativeInfinity(main.ParentConnectionBedFloor)
				? 0f
				: main.ParentConnectionBedFloor,
			ParentConnectionResolutionReport = main.ParentConnectionResolutionReport,
			DistributaryFanApplied = main.DistributaryFanApplied,
			WasParentConnectedStream = main.IsParentConnectedStream,
		};
	}

	private static bool RecordMatchesCurrentConfig(StreamMapDiskRecord record, ChunkScale scale)
	{
		// The expected size is recomputed from the current configuration.
		int curMax = Config.WatershedsConfigAccess.MAX_STREAM_LENGTH * Config.WatershedsConfigAccess.STREAM_MAP_SIZE_MULTIPLIER;
		int curBlockColumnsPerPixel = Config.WatershedsConfigAccess.STREAM_MAP_BLOCK_COLUMNS_PER_PIXEL;
		// The map is square and spans curMax chunks on each side of the drain plus the drain
		// itself. If curMax were 10, BlockSize 32 and 4 columns per pixel, this gives
		// (10*2+1)*32/4 = 168 pixels; integer division truncates any remainder.
		int curWidth = (curMax * 2 + 1) * scale.BlockSize() / curBlockColumnsPerPixel;

		return record.MaxStreamSizeInChunks == curMax
			&& record.BlockColumnsPerPixel == curBlockColumnsPerPixel
			&& record.WidthPixels == curWidth
			&& record.HeightPixels == curWidth;
	}

	/// <summary>
	/// Returns null when the curve points are missing or ChunkPointCount is not positive. All three
	/// arrays are unflattened before that check.
	/// </summary>
	private static MainStreamMap<TCoordinate> BuildMainStream<TCoordinate>(StreamMapDiskRecord record, TCoordinate drainCoordinate)
		where TCoordinate : Coordinates.IChunkCoordinate
	{
		Vector2[] curve = UnflattenVector2Array(record.CurvePointsXY);
		List<Vector2[]> historical = UnflattenHistoricalCurves(record.HistoricalCurvePointsXY);
		Vector2[] chunkPointPixels = UnflattenVector2Array(record.ChunkPointPixelsXY);

		if (curve == null || record.ChunkPointCount <= 0) return null;

		IStreamMapLayer proximity = null;
		IStreamMapLayer positionRatio = null;
		IStreamMapLayer bedHistoricalPathIndex = null;
		// The mouth fade layer is rebuilt from its compressed record and is null if the record or
		// its sub-chunk list is absent.
		IStreamMapLayer mouthFade = BuildLayer(record.MainStreamMouthFadeAlpha);

		// A stored 0f bed floor is mapped back to negative infinity, reversing the substitution
		// made in BuildRecord.
		MainStreamMap<TCoordinate> main = new(drainCoordinate,
			record.BlockColumnsPerPixel,
			record.IsRiverDrainStream,
			proximity,
			positionRatio,
			mouthFade,
			bedHistoricalPathIndex,
			curve,
			record.CurvePointDistancesToEnd,
			record.CurvePointSmoothedSlopeDisplacements,
			record.CurvePointSmoothedHeightDifferences,
			record.CurvePointRawTerrainHeights,
			record.CurvePointPoolDepths,
			record.SectionBedWidthBoosts,
			historical,
			record.ChunkPointCount,
			chunkPointPixels,
			record.ParentConnectionBedFloor == 0f ? float.NegativeInfinity : record.ParentConnectionBedFloor,
			record.DistributaryFanApplied,
			record.WasParentConnectedStream)
		{
			ParentConnectionResolutionReport = record.ParentConnectionResolutionReport,
		};
		return main;
	}

	/// <summary>
	/// Records each compressed sub-chunk in index order. Empty sub-chunks keep only their IsEmpty
	/// flag and null bytes, so their data is not written.
	/// </summary>
	private static CompressedLayerRecord ToLayerRecord(IStreamMapLayer layer)
	{
		if (layer is not StreamMapLayerCompressed compressed) return null;

		byte[][] chunks = compressed.GetCompressedChunks();
		bool[] isChunkEmpty = compressed.GetIsChunkEmpty();
		int chunkCount = chunks.Length;
		List<CompressedSubChunkRecord> subChunks = new(chunkCount);
		for (int i = 0; i < chunkCount; i++)
		{
			subChunks.Add(new CompressedSubChunkRecord
			{
				IsEmpty = isChunkEmpty[i],
				Bytes = isChunkEmpty[i] ? null : chunks[i],
			});
		}

		return new CompressedLayerRecord
		{
			Width = compressed.Width,
			Height = compressed.Height,
			NumChunksX = compressed.NumChunksX,
			NumChunksY = compressed.NumChunksY,
			SubChunks = subChunks,
		};
	}

	/// <summary>
	/// Mirrors ToLayerRecord: sub-chunk i becomes chunk i, and empty sub-chunks get null bytes
	/// whatever their record holds.
	/// </summary>
	private static StreamMapLayerCompressed BuildLayer(CompressedLayerRecord record)
	{
		if (record?.SubChunks == null) return null;

		int chunkCount = record.SubChunks.Count;
		byte[][] chunks = new byte[chunkCount][];
		bool[] isChunkEmpty = new bool[chunkCount];
		for (int i = 0; i < chunkCount; i++)
		{
			CompressedSubChunkRecord subChunk = record.SubChunks[i];
			isChunkEmpty[i] = subChunk.IsEmpty;
			chunks[i] = subChunk.IsEmpty ? null : subChunk.Bytes;
		}

		return new StreamMapLayerCompressed(record.Width, record.Height, chunks, isChunkEmpty);
	}

	/// <summary>
	/// Interleaves coordinates, so [(1,2),(3,4)] becomes [1,2,3,4]; a null array stays null.
	/// </summary>
	private static float[] FlattenVector2Array(Vector2[] points)
	{
		if (points == null) return null;

		float[] flat = new float[points.Length * 2];
		for (int i = 0; i < points.Length; i++)
		{
			flat[i * 2] = points[i].X;
			flat[i * 2 + 1] = points[i].Y;
		}
		return flat;
	}

	private static Vector2[] UnflattenVector2Array(float[] flat)
	{
		if (flat == null) return null;

		// Integer division drops a trailing unpaired float, so a length-5 array yields two points.
		int count = flat.Length / 2;
		Vector2[] points = new Vector2[count];
		for (int i = 0; i < count; i++)
		{
			points[i] = new Vector2(flat[i * 2], flat[i * 2 + 1]);
		}
		return points;
	}

	private static List<HistoricalCurveRecord> FlattenHistoricalCurves(List<Vector2[]> historical)
	{
		// An empty list is stored as null, so it loads back as null rather than as an empty list.
		if (historical == null || historical.Count == 0) return null;

		List<HistoricalCurveRecord> records = new(historical.Count);
		foreach (Vector2[] curve in historical)
		{
			records.Add(new HistoricalCurveRecord { PointsXY = FlattenVector2Array(curve) });
		}
		return records;
	}

	private static List<Vector2[]> UnflattenHistoricalCurves(List<HistoricalCurveRecord> records)
	{
		// Each curve is unflattened on its own; a curve record with null points becomes a null
		// entry in the list.
		if (records == null || records.Count == 0) return null;

		List<Vector2[]> historical = new(records.Count);
		foreach (HistoricalCurveRecord curveRecord in records)
		{
			historical.Add(UnflattenVector2Array(curveRecord.PointsXY));
		}
		return historical;
	}
}
