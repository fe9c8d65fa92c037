namespace EvveVik.App;

public sealed partial class ProductDataCenterService
{
    internal sealed partial record RawProduct(
        string ProductCode,
        string Barcode,
        string Name,
        string Specification,
        string Unit,
        decimal PurchasePrice,
        decimal RetailPrice,
        decimal MemberPrice,
        decimal PackQuantity,
        long BrandOriginCode,
        string CategoryCode,
        string CounterCode,
        string SupplierCode,
        string ShelfLife,
        string Mnemonic,
        string MaterialDescription,
        bool IsStopped,
        DateTime? ModifiedAt);
}
