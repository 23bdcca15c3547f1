/*
 * Stores per-chunk stream influence blobs in a SQLite table keyed by chunk X and Z, in a database
 * file under this save's Watersheds mod data folder. The constructor builds the path and runs
 * SetupTable once, which switches the file to WAL journaling and creates the table if needed.
 * Every store, fetch, delete and clear call then goes through ExecuteWithRetry, which opens a
 * fresh pooled connection for each attempt and retries briefly when SQLite reports a transient
 * lock.
 */
using System;
using Microsoft.Data.Sqlite;
using Vintagestory.API.Common;

namespace Watersheds.WorldGen.Storage;

public class StreamInfluenceDatabase
{
	private readonly string dbPath;
	private readonly ICoreAPI api;

	public StreamInfluenceDatabase(ICoreAPI api, string databaseName = "StreamInfluenceDatabase.sqlite")
	{
		this.api = api;
		// The path includes the savegame identifier, so each world gets its own database file.
		string modDataPath = api.GetOrCreateDataPath(System.IO.Path.Combine("ModData", api.World.SavegameIdentifier, "Watersheds"));
		dbPath = System.IO.Path.Combine(modDataPath, databaseName);
		SetupTable();
	}

	// Creates a fresh pooled connection and applies per-connection pragmas.
	private SqliteConnection GetConnection()
	{
		// The caller owns the returned open connection and must dispose it; ExecuteWithRetry does
		// so with a using declaration on every attempt.
		SqliteConnection connection = new($"Data Source={dbPath};Cache=Shared;Pooling=true;");
		connection.Open();
		using SqliteCommand pragmaCommand = new(SqliteAccessPolicy.PerConnectionPragmas, connection);
		pragmaCommand.ExecuteNonQuery();
		return connection;
	}

	private void SetupTable()
	{
		try
		{
			SqliteConnection connection = new($"Data Source={dbPath};Cache=Shared;");
			connection.Open();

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

			// Create the stream influence table
			using SqliteCommand command = new(@"CREATE TABLE IF NOT EXISTS StreamInfluence (
                    ChunkX INTEGER,
                    ChunkZ INTEGER,
                    StreamData BLOB,
                    PRIMARY KEY (ChunkX, ChunkZ)
                )", connection);
			command.ExecuteNonQuery();
		}
		catch (Exception ex)
		{
			api.Logger.Error("WatershedsMod: Failed to create stream influence database connection: " + ex.Message);
			throw;
		}
	}

	private T ExecuteWithRetry<T>(Func<SqliteConnection, T> operation)
	{
		// Bounded retry on transient lock errors.
		const int maxRetries = 3;
		// Each attempt opens its own connection and disposes it at the end of the iteration, so a
		// retry never reuses the connection that hit the lock; the longest added wait is two 25 ms
		// sleeps.
		for (int attempt = 0; attempt < maxRetries; attempt++)
		{
			using SqliteConnection connection = GetConnection();
			try
			{
				return operation(connection);
			}
			catch (SqliteException ex) when (SqliteAccessPolicy.IsTransientLockError(ex))
			{
				// On the third transient lock failure the exception propagates unchanged and is
				// not logged, unlike the other failures below.
				if (attempt == maxRetries - 1) throw;
				System.Threading.Thread.Sleep(25);
			}
			catch (Exception ex)
			{
				api.Logger.Error("Stream influence database operation failed: " + ex.Message);
				throw;
			}
		}

		// Reached only if the loop ends without returning or throwing, which the branches above do
		// not allow.
		throw new InvalidOperationException("Stream influence database operation failed after multiple attempts");
	}

	/// <summary>
	/// INSERT OR REPLACE on the (ChunkX, ChunkZ) primary key overwrites any earlier blob for the
	/// same chunk instead of failing on the duplicate key.
	/// </summary>
	public void StoreStreamInfluence((int ChunkX, int ChunkZ) chunkCoordinate, byte[] data)
	{
		ExecuteWithRetry(connection =>
		{
			using SqliteCommand command = new(@"INSERT OR REPLACE INTO StreamInfluence (ChunkX, ChunkZ, StreamData)
                  VALUES (@X, @Z, @Data)", connection);
			command.Parameters.AddWithValue("@X", chunkCoordinate.ChunkX);
			command.Parameters.AddWithValue("@Z", chunkCoordinate.ChunkZ);
			command.Parameters.AddWithValue("@Data", data);
			command.ExecuteNonQuery();
			return true;
		});
	}

	public byte[] RetrieveStreamInfluence((int ChunkX, int ChunkZ) chunkCoordinate)
	{
		return ExecuteWithRetry(connection =>
		{
			using SqliteCommand command = new(@"SELECT StreamData FROM StreamInfluence
                  WHERE ChunkX = @X AND ChunkZ = @Z", connection);
			command.Parameters.AddWithValue("@X", chunkCoordinate.ChunkX);
			command.Parameters.AddWithValue("@Z", chunkCoordinate.ChunkZ);
			using var reader = command.ExecuteReader();
			// Returns null both when no row exists and when the stored blob is NULL, so a caller
			// cannot tell these two cases apart.
			return reader.Read() ? (!reader.IsDBNull(0) ? (byte[])reader[0] : null) : null;
		});
	}

	public void DeleteStreamInfluence((int ChunkX, int ChunkZ) chunkCoordinate)
	{
		ExecuteWithRetry(connection =>
		{
			using SqliteCommand command = new(@"DELETE FROM StreamInfluence
              WHERE ChunkX = @X AND ChunkZ = @Z", connection);
			command.Parameters.AddWithValue("@X", chunkCoordinate.ChunkX);
			command.Parameters.AddWithValue("@Z", chunkCoordinate.ChunkZ);
			command.ExecuteNonQuery();
			return true;
		});
	}

	public void ClearAllStreamInfluence()
	{
		ExecuteWithRetry(connection =>
		{
			using SqliteCommand command = new("DELETE FROM StreamInfluence", connection);
			// ExecuteNonQuery returns the number of deleted rows, and that number is logged.
			int deletedCount = command.ExecuteNonQuery();
			api.Logger.Notification($"WatershedsMod: Cleared {deletedCount} stream influence entries from database");
			return true;
		});
	}
}
