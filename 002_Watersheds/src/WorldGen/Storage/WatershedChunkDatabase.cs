/*
 * Keeps drainage data for each map chunk in a per-world SQLite file, keyed by scale name and chunk
 * X/Z. A WorldConfig key-value table beside it holds per-scale average chunk sizes and the
 * serialized world-generation settings. Each thread gets its own lazily opened connection, and
 * every query goes through ExecuteWithRetry, which retries transient lock errors on that same
 * connection. The constructor finishes SetupTable before any other call can run, so WAL mode and
 * both tables exist first. ValidateOrStoreWorkUnitConfig is the load-time step: it saves settings
 * for a new world or compares them for an existing one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using ProtoBuf;
using Vintagestory.API.Server;
using Vintagestory.API.Common;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.WorldGen.Storage;

public class WatershedChunkDatabase : IDisposable
{
    private readonly string dbPath;
    private readonly string connectionString;
    private readonly ICoreAPI api;
    /// <summary>
    /// Created with value tracking on, so Dispose can reach every thread's connection through
    /// Values, not just the calling thread's.
    /// </summary>
    private readonly System.Threading.ThreadLocal<SqliteConnection> threadLocalConnection;
    /// <summary>
    /// WorldConfig key under which the protobuf-serialized WorkUnitWorldConfig blob is kept.
    /// </summary>
    private const string WORK_UNIT_CONFIG_KEY = "WorkUnitConfig";

    public WatershedChunkDatabase(ICoreAPI api, string databaseName = "WatershedsDatabase.sqlite")
    {
        this.api = api;

        // This is the right way to retrieve the save directory.
        string saveDirectory = api.GetOrCreateDataPath(Path.Combine("ModData", api.World.SavegameIdentifier, "Watersheds"));
        dbPath = Path.Combine(saveDirectory, databaseName);
        // Cache=Shared lets connections in this process share one SQLite cache, and Pooling lets
        // closed connections be reused.
        connectionString = $"Data Source={dbPath};Cache=Shared;Pooling=true;";
        // No connection is opened here; the factory runs the first time a thread reads Value,
        // which SetupTable triggers for the constructing thread.
        threadLocalConnection = new System.Threading.ThreadLocal<SqliteConnection>(CreateAndOpenConnection, true);
        SetupTable();
    }

    private SqliteConnection CreateAndOpenConnection()
    {
        SqliteConnection conn = new SqliteConnection(connectionString);
        conn.Open();
        using SqliteCommand pragmaCmd = new SqliteCommand(SqliteAccessPolicy.PerConnectionPragmas, conn);
        pragmaCmd.ExecuteNonQuery();
        return conn;
    }

    private SqliteConnection GetConnection()
    {
        // The first call on a thread opens a new connection, and later calls on that thread return
        // the same one, so no connection is shared across threads.
        return threadLocalConnection.Value;

    }

    private void SetupTable()
    {
        try
        {
            // Only set WAL mode once here, not per connection
            SqliteConnection conn = GetConnection();
            // WAL mode is stored in the database file itself, so setting it once here also covers
            // connections opened later by other threads.
            using (SqliteCommand cmd = new SqliteCommand("PRAGMA journal_mode=WAL;", conn))
            {
                cmd.ExecuteNonQuery();
            }
            // This setting applies to the connection that runs the command.
            using (SqliteCommand cmd = new SqliteCommand("PRAGMA synchronous=NORMAL;", conn))
            {
                cmd.ExecuteNonQuery();
            }

            // Multi-scale schema.
            using (SqliteCommand cmd = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS ChunkData (
                    ChunkScale TEXT NOT NULL DEFAULT 'small',
                    X INTEGER,
                    Z INTEGER,
                    ChunkData BLOB,
                    PRIMARY KEY (ChunkScale, X, Z)
                )", conn))
            {
                cmd.ExecuteNonQuery();
            }

            using (SqliteCommand cmd = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS WorldConfig (
                    Key TEXT PRIMARY KEY,
                    Value BLOB
                )", conn))
            {
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            // Logged and rethrown, so a schema failure makes the constructor throw rather than
            // return an unusable object.
            api.Logger.Error("WatershedsMod: Failed to create thread-specific database connection: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Runs the operation on the calling thread's connection, up to three attempts. Only errors
    /// that IsTransientLockError accepts are retried, with a 25 ms pause, and they are not logged;
    /// the third such error is rethrown. Any other exception is logged and rethrown at once. The
    /// same delegate is invoked again on retry, so each operation must be safe to repeat.
    /// </summary>
    private T ExecuteWithRetry<T>(Func<SqliteConnection, T> operation)
    {
        SqliteConnection conn = GetConnection();
        for (int i = 0; i < 3; i++) // Try up to 3 times
        {
            try
            {
                return operation(conn);
            }
            catch (SqliteException ex) when (SqliteAccessPolicy.IsTransientLockError(ex))
            {
                if (i == 2) // if this is the last attempt
                    throw; // let the exception be thrown
                System.Threading.Thread.Sleep(25); // wait a bit before retrying at 25ms is about right to try and get through, almost never hits more than one retry.
            }
            catch (Exception ex)
            {
                api.Logger.Error("Database operation failed: " + ex.Message);
                throw;
            }
        }
        throw new InvalidOperationException("Database operation failed after multiple attempts");
    }

    public void Dispose()
    {
        if (threadLocalConnection != null)
        {
            // Errors from one connection are swallowed so the remaining connections are still
            // closed and the ThreadLocal itself is disposed.
            foreach (SqliteConnection conn in threadLocalConnection.Values)
            {
                try
                {
                    conn?.Dispose();
                }
                catch { }
            }
            threadLocalConnection.Dispose();
        }
    }

    // Small-scale wrappers keep existing call sites compiling. Each maps to a scaled store.
    public void StoreChunkData((int x, int z) chunkCoordinate, byte[] data)
        => StoreScaledChunkData(ChunkScale.Small.DbName(), chunkCoordinate, data);

    public byte[]? RetrieveChunkData((int x, int z) chunkCoordinate)
        => RetrieveScaledChunkData(ChunkScale.Small.DbName(), chunkCoordinate);

    public void StoreLargeChunkData((int x, int z) chunkCoordinate, byte[] data)
        => StoreScaledChunkData(ChunkScale.Large.DbName(), chunkCoordinate, data);

    public byte[]? RetrieveLargeChunkData((int x, int z) chunkCoordinate)
        => RetrieveScaledChunkData(ChunkScale.Large.DbName(), chunkCoordinate);

    public void StoreMassiveChunkData((int x, int z) chunkCoordinate, byte[] data)
        => StoreScaledChunkData(ChunkScale.Massive.DbName(), chunkCoordinate, data);

    public byte[]? RetrieveMassiveChunkData((int x, int z) chunkCoordinate)
        => RetrieveScaledChunkData(ChunkScale.Massive.DbName(), chunkCoordinate);

    // Writes many rows at one scale inside a single transaction.
    public void StoreChunkDataBatch(ChunkScale scale, IReadOnlyList<((int x, int z) coordinate, byte[] data)> rows)
    {
        // A null or empty list returns before any connection or transaction is touched.
        if (rows == null || rows.Count == 0) return;
        string scaleKey = scale.DbName();
        this.ExecuteWithRetry(connection =>
        {
            // If a row fails, the using block disposes the uncommitted transaction, rolling back
            // the rows already written in it. A retry then replays the whole list, which INSERT OR
            // REPLACE makes harmless.
            using (SqliteTransaction tx = connection.BeginTransaction())
            using (SqliteCommand cmd = new SqliteCommand(@"INSERT OR REPLACE INTO ChunkData (ChunkScale, X, Z, ChunkData)
                  VALUES (@ChunkScale, @X, @Z, @Data)", connection, tx))
            {
                // Parameters are bound once and the command is prepared once; only X, Z and Data
                // change per row.
                SqliteParameter pScale = cmd.Parameters.Add("@ChunkScale", SqliteType.Text);
                SqliteParameter pX = cmd.Parameters.Add("@X", SqliteType.Integer);
                SqliteParameter pZ = cmd.Parameters.Add("@Z", SqliteType.Integer);
                SqliteParameter pData = cmd.Parameters.Add("@Data", SqliteType.Blob);
                pScale.Value = scaleKey;
                cmd.Prepare();
                for (int i = 0; i < rows.Count; i++)
                {
                    var (coord, data) = rows[i];
                    pX.Value = coord.x;
                    pZ.Value = coord.z;
                    // A null entry becomes SQL NULL, which RetrieveScaledChunkData later returns
                    // as null, the same as a missing row.
                    pData.Value = data is null ? (object)DBNull.Value : data;
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                return true;
            }
        });
    }

    private void StoreScaledChunkData(string scaleKey, (int x, int z) chunkCoordinate, byte[] data)
    {
        this.ExecuteWithRetry(connection =>
        {
            using SqliteCommand cmd = new SqliteCommand(@"INSERT OR REPLACE INTO ChunkData (ChunkScale, X, Z, ChunkData)
                  VALUES (@ChunkScale, @X, @Z, @Data)", connection);
            cmd.Parameters.AddWithValue("@ChunkScale", scaleKey);
            cmd.Parameters.AddWithValue("@X", chunkCoordinate.x);
            cmd.Parameters.AddWithValue("@Z", chunkCoordinate.z);
            cmd.Parameters.AddWithValue("@Data", data);
            cmd.ExecuteNonQuery();
            return true;
        });
    }

    private byte[]? RetrieveScaledChunkData(string scaleKey, (int x, int z) chunkCoordinate)
    {
        return this.ExecuteWithRetry(connection =>
        {
            using SqliteCommand cmd = new SqliteCommand(@"SELECT ChunkData FROM ChunkData
                  WHERE ChunkScale = @ChunkScale AND X = @X AND Z = @Z", connection);
            cmd.Parameters.AddWithValue("@ChunkScale", scaleKey);
            cmd.Parameters.AddWithValue("@X", chunkCoordinate.x);
            cmd.Parameters.AddWithValue("@Z", chunkCoordinate.z);
            using SqliteDataReader reader = cmd.ExecuteReader();
            // The primary key allows at most one matching row, and both no row and a NULL blob
            // give null.
            if (reader.Read())
            {
                return reader.IsDBNull(0) ? null : (byte[])reader[0];
            }
            return null;
        });
    }

    public void DeleteChunkData((int x, int z) chunkCoordinate)
    {
        this.ExecuteWithRetry(connection =>
        {
            using SqliteCommand cmd = new SqliteCommand(@"DELETE FROM ChunkData
              WHERE ChunkScale = @ChunkScale AND X = @X AND Z = @Z", connection);
            cmd.Parameters.AddWithValue("@ChunkScale", ChunkScale.Small.DbName());
            cmd.Parameters.AddWithValue("@X", chunkCoordinate.x);
            cmd.Parameters.AddWithValue("@Z", chunkCoordinate.z);
            cmd.ExecuteNonQuery();
            return true;
        });
    }

    // Persists the average compressed-chunk size for this world at a scale.
    public void StoreAverageChunkSizeBytes(ChunkScale scale, int averageBytes)
    {
        // Zero or negative averages are ignored, leaving any earlier stored value in place.
        if (averageBytes <= 0) return;
        this.ExecuteWithRetry(connection =>
        {
            using SqliteCommand cmd = new SqliteCommand(@"INSERT OR REPLACE INTO WorldConfig (Key, Value)
                  VALUES (@Key, @Value)", connection);
            cmd.Parameters.AddWithValue("@Key", AverageChunkSizeKey(scale));
            // Stored as four raw bytes in the machine's byte order; for example, 1500 is written
            // as a 4-byte blob and read back as 1500 by RetrieveAverageChunkSizeBytes.
            cmd.Parameters.AddWithValue("@Value", BitConverter.GetBytes(averageBytes));
            cmd.ExecuteNonQuery();
            return true;
        });
    }

    // Returns 0 when the value hasn't been stored yet; callers pick a sensible default.
    public int RetrieveAverageChunkSizeBytes(ChunkScale scale)
    {
        try
        {
            return this.ExecuteWithRetry(connection =>
            {
                using SqliteCommand cmd = new SqliteCommand(@"SELECT Value FROM WorldConfig WHERE Key = @Key", connection);
                cmd.Parameters.AddWithValue("@Key", AverageChunkSizeKey(scale));
                using SqliteDataReader reader = cmd.ExecuteReader();
                // A missing row, a NULL value or a blob shorter than four bytes all yield 0, and a
                // negative stored value is clamped to 0.
                if (reader.Read() && !reader.IsDBNull(0) && reader[0] is byte[] raw && raw.Length >= 4)
                {
                    return Math.Max(0, BitConverter.ToInt32(raw, 0));
                }
                return 0;
            });
        }
        catch
        {
            return 0;
        }
    }

    // Scale-suffixed key so each scale's average stays independent.
    private static string AverageChunkSizeKey(ChunkScale scale)
        => $"AverageChunkSizeBytes.{scale.DbName()}";

   // stores the world config for work unit.
    public void StoreWorkUnitConfig(WorkUnitWorldConfig config)
    {
        // Serialized before ExecuteWithRetry, so a retry reuses the same bytes instead of
        // serializing again.
        using var memoryStream = new MemoryStream();
        Serializer.Serialize(memoryStream, config);
        byte[] data = memoryStream.ToArray();
        
        this.ExecuteWithRetry(connection =>
        {
            using SqliteCommand cmd = new SqliteCommand(@"INSERT OR REPLACE INTO WorldConfig (Key, Value)
                  VALUES (@Key, @Value)", connection);
            cmd.Parameters.AddWithValue("@Key", WORK_UNIT_CONFIG_KEY);
            // Replaces any earlier config blob, so only one config per world is kept.
            cmd.Parameters.AddWithValue("@Value", data);
            cmd.ExecuteNonQuery();
            return true;
        });
    }
    
    // Retrieves the stored work unit configuration
    public WorkUnitWorldConfig RetrieveWorkUnitConfig()
    {
        return this.ExecuteWithRetry(connection =>
        {
            using SqliteCommand cmd = new SqliteCommand(@"SELECT Value FROM WorldConfig WHERE Key = @Key", connection);
            cmd.Parameters.AddWithValue("@Key", WORK_UNIT_CONFIG_KEY);
            using SqliteDataReader reader = cmd.ExecuteReader();
            // The value is read only when the row exists and is not NULL; otherwise null is
            // returned, which ValidateOrStoreWorkUnitConfig treats as a new world.
            if (reader.Read() && !reader.IsDBNull(0))
            {
                byte[] data = (byte[])reader[0];
                using var memoryStream = new MemoryStream(data);
                return Serializer.Deserialize<WorkUnitWorldConfig>(memoryStream);
            }
            return null!;
            
        });
    }

    // Validates the current configuration against the stored one. If no config is stored, stores the current one.
    public ConfigValidationResult ValidateOrStoreWorkUnitConfig()
    {
        // A null result means no config has been saved yet, so the current settings become the
        // stored ones.
        WorkUnitWorldConfig? storedConfig = RetrieveWorkUnitConfig();
        if (storedConfig == null)
        {
            // This is a new world, store the current config
            WorkUnitWorldConfig currentConfig = WorkUnitWorldConfig.CreateFromCurrentConfig();
            StoreWorkUnitConfig(currentConfig);
            return new ConfigValidationResult { StoredConfig = currentConfig };
        }

        // Check if the stored config is from an incompatible older version.
        // If so, return that check instead of checking the rest of the config.
        if (storedConfig.IsFromIncompatibleOlderVersion(out string incompatibleSaveDetail))
        {
            return new ConfigValidationResult
            {
                StoredConfig = storedConfig,
                IncompatibleSaveDetail = incompatibleSaveDetail
            };
        }

        // Otherwise compare against the current config.
        ConfigValidationResult result = storedConfig.CheckAgainstCurrentConfig();

        // Rewrite DB config if BackfillFieldsFromOlderBuild upgraded missing fields (e.g. new property on an old save)
        if (storedConfig.BackfillFieldsFromOlderBuild())
        {
            // Rewritten only when the backfill reports a change, so an up-to-date config causes no
            // write.
            StoreWorkUnitConfig(storedConfig);
        }
        return result;
    }
}
