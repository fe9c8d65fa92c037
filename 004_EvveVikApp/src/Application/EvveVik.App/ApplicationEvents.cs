/*
 * Declares two positional records with value equality: one holds a product's descriptive fields,
 * the other pairs a field's local and platform values.
 */
namespace EvveVik.App;

public sealed record LocalProductInfo(
    bool Found,
    long ProductCode,
    string Barcode,
    string Name,
    string Specification,
    string Unit,
    decimal PackQuantity,
    string Brand,
    string Origin,
    string ShelfLife,
    string Mnemonic,
    string MaterialDescription);

/// <summary>
/// Every value is a string, so numeric fields compare as text.
/// </summary>
public sealed record SafeProductChange(
    string Key,
    string Caption,
    string LocalValue,
    string PlatformValue);
