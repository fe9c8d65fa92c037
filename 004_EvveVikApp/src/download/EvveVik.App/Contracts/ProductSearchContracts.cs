/*
 * Immutable records that hold a customer's region, when and from which source that region was set,
 * and one row of product data with prices, category, counter, supplier and status.
 */
using System;
using System.Linq;

namespace EvveVik.App;

public sealed record CustomerRegion(string Province, string City, string District, string Town)
{
    /// <summary>
    /// Joins only the non-blank parts with single spaces, so ("A", "", "C", " ") gives "A C".
    /// </summary>
    public string DisplayName => string.Join(" ", new[] { Province, City, District, Town }.Where(x => !string.IsNullOrWhiteSpace(x)));
    /// <summary>
    /// True only when both province and city are non-blank; district and town may be empty.
    /// </summary>
    public bool CanCompare => !string.IsNullOrWhiteSpace(Province) && !string.IsNullOrWhiteSpace(City);
}
public sealed record CustomerRegionState(CustomerRegion Region, DateTime UpdatedAt, string Source);
public sealed record ProductUploadRow(
    string ProductCode, string Barcode, string Name, string Specification, string Unit,
    decimal PurchasePrice, decimal RetailPrice, decimal MemberPrice, decimal PackQuantity,
    string Brand, string Origin, string CategoryCode, string CategoryName, string CounterCode,
    string CounterName, string SupplierCode, string SupplierName, string ShelfLife,
    string Mnemonic, string MaterialDescription, string AuxiliaryBarcodes,
    bool IsStopped, DateTime? ModifiedAt, int Score, string ContentHash);
