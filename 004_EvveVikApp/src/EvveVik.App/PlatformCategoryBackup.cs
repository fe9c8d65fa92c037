/*
 * Carries one stored category backup's metadata: owning customer and store, version, record count,
 * hash, uploader, upload time and note.
 */
namespace EvveVik.App;

public sealed record PlatformCategoryBackup(
    long BackupId,
    long CustomerId,
    string CustomerName,
    int StoreNumber,
    string StoreName,
    int Version,
    int RecordCount,
    string Sha256,
    string UploadedBy,
    DateTime UploadedAt,
    string Note);
