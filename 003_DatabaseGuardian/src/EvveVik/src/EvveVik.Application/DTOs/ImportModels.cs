/*
 * Declares immutable records for an import's outcome and its optional rows, one imported product
 * row, the settings an import runs with, and an update manifest.
 */
namespace EvveVik.Application.DTOs;

/// <summary>
/// Rows is null unless the creator passes it, so readers must check for null before using it.
/// </summary>
public sealed record ImportResult(int Inserted, int Skipped, string Message, IReadOnlyList<ImportedDataRow>? Rows = null);

public sealed record ImportedDataRow(
    long ProductCode,
    string Barcode,
    string Name,
    string Specification,
    string Unit,
    decimal PurchasePrice,
    decimal RetailPrice,
    decimal MemberPrice,
    long SupplierCode,
    long CategoryCode,
    long CounterCode);

/// <summary>
/// Callers that omit the last three arguments get PricePermissionCode 10 and both flags false.
/// </summary>
public sealed record ImportExecutionOptions(
    long DefaultSupplier,
    long DefaultCategory,
    long DefaultCounter,
    string BulkBarcodeCode,
    bool ImportNewProductOrder,
    int PricePermissionCode = 10,
    bool MultipleSuppliers = false,
    bool SameBarcodeSeries = false);

/// <summary>
/// Sequence defaults to 0, and SignedEnvelope and PublishedAt default to null.
/// </summary>
public sealed record UpdateManifest(
    string Version,
    string DownloadUrl,
    string Sha256,
    string ReleaseNotes,
    long Sequence = 0,
    string? SignedEnvelope = null,
    string? PublishedAt = null);
