/*
 * Immutable records holding sales-platform data: a login session, a customer, an address-sync
 * outcome, an after-sales customer binding and a label template; because they are records, two
 * instances with equal field values compare equal.
 */
namespace EvveVik.App;

public sealed record SalesPlatformSession(
    string Token,
    string EmployeeName,
    string CompanyName,
    string Account);

public sealed record SalesPlatformCustomer(
    long CustomerId,
    string Name,
    string Phone,
    string Address);

public sealed record CustomerAddressSyncResult(
    bool Updated,
    bool PlatformWon,
    string Source,
    string CustomerName,
    CustomerRegion Region,
    DateTime UpdatedAt);

public sealed record AfterSalesCustomerBinding(
    string DatabaseId,
    string RequestCode,
    long CustomerId,
    string CustomerName,
    string CustomerPhone,
    string BoundBy,
    DateTime BoundAt);

/// <summary>
/// Sha256, Size and Version are stored exactly as given; nothing in this record computes or checks
/// them.
/// </summary>
public sealed record SalesLabelTemplate(
    long Id,
    long CustomerId,
    string CustomerName,
    string TemplateName,
    string FileName,
    int Version,
    long Size,
    string Sha256,
    string UploadedBy,
    DateTime UploadedAt);
