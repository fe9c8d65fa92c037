/*
 * Immutable records for product data, label-format files and permission-card staff, each adding
 * computed text used when the record is shown.
 */
using System;
using System.IO;

namespace EvveVik.App.ViewModels;

/// <summary>
/// 商品资料。该记录包含商品编号、条码和名称等资料。
/// </summary>
public sealed record PackagingProduct(
    long ProductCode,
    string Barcode,
    string Name,
    string Specification,
    decimal PurchasePrice,
    decimal RetailPrice,
    long SupplierCode)
{
    /// <summary>
    /// The barcode and name are trimmed and joined with two spaces.
    /// </summary>
    public string Display => $"{ProductCode}  {Barcode.Trim()}  {Name.Trim()}";
}

/// <summary>
/// 标签格式文件记录。
/// </summary>
public sealed record LabelFormatFileRecord(
    string RelativePath,
    long FileSize,
    int Revision,
    DateTime ModifiedUtc,
    string UpdatedBy,
    string LocalPath)
{
    public string FileName => Path.GetFileName(RelativePath);
    /// <summary>
    /// Uses bytes below 1024 and binary units above, with one decimal in the current culture: 512
    /// gives "512 B", 1536 gives "1.5 KB" and 3145728 gives "3.0 MB".
    /// </summary>
    public string SizeText => FileSize >= 1024 ? (FileSize >= 1024 * 1024 ? $"{FileSize / 1024d / 1024d:F1} MB" : $"{FileSize / 1024d:F1} KB") : $"{FileSize} B";
}

/// <summary>
/// 权限卡可选工号资料。
/// </summary>
public sealed record PermissionCardPerson(string Number, string Name, string Password)
{
    /// <summary>
    /// Shows the number before the name, for example "12 - name".
    /// </summary>
    public string Display => Number + " - " + Name;
}
