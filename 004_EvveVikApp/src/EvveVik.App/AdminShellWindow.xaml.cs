/*
 * Declares immutable records that only carry data: a scan summary with counts and two row lists, a
 * purchase row, platform statistics with a text timestamp, and a region option whose display text
 * is built from its address parts.
 */
using EvveVik.Domain;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace EvveVik.App;
public sealed record ProductScanResult(
    int ValidCount,
    int ChangedCount,
    int HighQualityCount,
    IReadOnlyList<ProductUploadRow> Changed,
    IReadOnlyList<ProductUploadRow> Preview);
public sealed record LatestPurchaseUploadRow(
    string Barcode,
    string ProductCode,
    decimal PurchasePrice,
    DateTime ReceiptSignedAt,
    string ReceiptNo);
public sealed record PlatformProductStats(
    int TotalProducts,
    int CompleteProducts,
    int IncompleteProducts,
    int TotalPriceSamples,
    string UpdatedAt);
public sealed record RegionOption(string Code, string Name, int Level, string ParentCode, string Province = "", string City = "", string District = "", string Town = "")
{
    public string DisplayName
    {
        get
        {
            // Blank or whitespace parts are skipped, so Province "A", City "" and District "C"
            // give "A C"; if all four parts are blank, Name is returned instead.
            var text = string.Join(" ", new[] { Province, City, District, Town }.Where(x => !string.IsNullOrWhiteSpace(x)));
            return string.IsNullOrEmpty(text) ? Name : text;
        }
    }
}
