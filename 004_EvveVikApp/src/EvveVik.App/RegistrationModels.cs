/*
 * Describes one cloud backup listed during registration, with its size formatted for display.
 */
namespace EvveVik.App;

public sealed record RegistrationCloudBackupItem(
    long BackupId,
    string CustomerName,
    string DatabaseId,
    int StoreNumber,
    string LocationDisplay,
    string ClientVersion,
    DateTime BackupCreatedAt,
    long Size,
    bool Bound)
{
    /// <summary>
    /// Uses 1024-based units with one decimal, so 1536 shows as 1.5 KB.
    /// </summary>
    public string SizeDisplay => Size switch
    {
        >= 1024 * 1024 => $"{Size / 1024d / 1024d:F1} MB",
        >= 1024 => $"{Size / 1024d:F1} KB",
        _ => $"{Size} B"
    };
}
