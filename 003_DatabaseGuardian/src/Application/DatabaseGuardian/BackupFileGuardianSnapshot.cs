/*
 * Immutable records for a point-in-time backup protection scan: protected files with their size
 * and write time, pause and completion flags, pending count, and errors.
 */
namespace EvveVik.Application.DatabaseGuardian;

public sealed record ProtectedBackupFile(string FullPath, long Length, DateTime LastWriteTimeUtc, DateTimeOffset ProtectedAtUtc);

public sealed record BackupFileGuardianSnapshot(
    DateTimeOffset ScannedAtUtc,
    bool Paused,
    bool ScanComplete,
    IReadOnlyList<ProtectedBackupFile> ProtectedFiles,
    int PendingCount,
    IReadOnlyList<string> Errors);
