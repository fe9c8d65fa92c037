using System;

namespace EvveVik.App;

/// <summary>
/// 平台商品详情（15 字段）
/// pack_quantity 用 decimal（计量精度）
/// </summary>
public sealed record PlatformProductDetail(
    bool Found,
    string Barcode,
    string[] AllBarcodes,
    string Name,
    string Specification,
    string Unit,
    decimal PackQuantity,
    string Brand,
    string Origin,
    string ShelfLife,
    string Mnemonic,
    string MaterialDescription,
    int Score,
    string UpdatedAt,
    decimal PurchaseMin = 0m  // 最低采购价
);

/// <summary>
/// 商品档案本地缓存行（17 字段，编目档案专用）
/// 含 purchase_min / purchase_average / purchase_max / retail_min / retail_average / retail_max
///       + downloaded_at
/// 跟 PlatformProductDetail 区别：cache 行含采购/零售价格 + 下载时间字段
/// </summary>
public sealed record SharedProductCacheRow(
    string Barcode,
    string ProductName,
    string Specification,
    string Unit,
    decimal PackQuantity,
    string Brand,
    string Origin,
    string MaterialDescription,
    int Score,
    decimal PurchaseMin,
    decimal PurchaseAverage,
    decimal PurchaseMax,
    decimal RetailMin,
    decimal RetailAverage,
    decimal RetailMax,
    string PlatformUpdatedAt,
    DateTime DownloadedAt
);
