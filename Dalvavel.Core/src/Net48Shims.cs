using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;

namespace Dalvavel.Core;

/// <summary>
/// .NET 8 members the code uses that .NET Framework 4.8 lacks, as C# 14 extension members so the
/// callers stay as written.
/// </summary>
internal static class Net48Shims
{
    private static readonly FieldInfo? ZipCrc = typeof(ZipArchiveEntry).GetField("_crc32", BindingFlags.Instance | BindingFlags.NonPublic);

    extension(ZipArchiveEntry entry)
    {
        /// <summary>The CRC-32 the archive records for the entry (net48 keeps it in a private field).</summary>
        public uint Crc32 => ZipCrc == null ? 0u : (uint)ZipCrc.GetValue(entry)!;
    }

    extension(Environment)
    {
        /// <summary>Milliseconds of a monotonic clock, as Environment.TickCount64.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(BinaryWriter writer)
    {
        public void Write(ReadOnlySpan<byte> bytes) => writer.Write(bytes.ToArray());
    }

    extension(Microsoft.Data.SqlClient.SqlConnection conn)
    {
        /// <summary>BeginTransactionAsync of .NET 8's DbConnection (net48's SqlClient has only the sync call).</summary>
        public Task<System.Data.Common.DbTransaction> BeginTransactionAsync() => Task.FromResult<System.Data.Common.DbTransaction>(conn.BeginTransaction());
    }

    extension(Microsoft.Data.SqlClient.SqlTransaction tx)
    {
        public Task CommitAsync() { tx.Commit(); return Task.CompletedTask; }
        public Task RollbackAsync() { tx.Rollback(); return Task.CompletedTask; }
    }
}
