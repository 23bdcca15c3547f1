using System;

using Microsoft.Data.Sqlite;

namespace Watersheds.WorldGen.Storage
{
    internal static class SqliteAccessPolicy
    {
        public const int BusyTimeoutMs = 5000;
        public const int MaxLockRetries = 3;
        public const int LockRetrySleepMs = 25;

        private const int SqliteBusy = 5;
        private const int SqliteLocked = 6;

        public static readonly string PerConnectionPragmas = $"PRAGMA synchronous=NORMAL; PRAGMA busy_timeout={BusyTimeoutMs};";

        public static bool IsTransientLockError(SqliteException ex)
        {
            // Codes 5 and 6 are SQLite's BUSY and LOCKED result codes. The message text is checked
            // as well.
            return ex.SqliteErrorCode is SqliteBusy or SqliteLocked
                || ex.Message.Contains("database is locked", StringComparison.Ordinal);
        }
    }
}
