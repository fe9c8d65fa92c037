/*
 * Immutable records hold receipt headers, line items, payments, suppliers and item-price history,
 * with value equality from the record type; only the supplier record computes anything.
 */
using System;

namespace EvveVik.App;

public sealed record ReceiptRow(
    long Id,
    string No,
    DateTime Date,
    string Title,
    decimal Total,
    decimal Paid,
    string Status,
    string Operator,
    string Remark);

public sealed record ReceiptLineRow(
    int LineNo,
    string Name,
    string Specification,
    string Unit,
    decimal Quantity,
    decimal Price,
    decimal Amount);

public sealed record ReceiptPaymentRow(
    long Id,
    DateTime PaidAt,
    decimal Amount,
    string Method,
    string Reference,
    string Operator,
    string Remark);

public sealed record ReceiptSupplier(
    string Code,
    string Name,
    string Source)
{
    /// <summary>
    /// A Source matching "jbrtab" in any letter case gives "Code - Name", such as "S01 - Pine"; any
    /// other Source, including null, gives Name alone.
    /// </summary>
    public string Display =>
        string.Equals(Source, "jbrtab", StringComparison.OrdinalIgnoreCase)
            ? $"{Code} - {Name}"
            : Name;
}

public sealed record ReceiptItemHistory(
    string Name,
    string Specification,
    string Unit,
    decimal Price,
    int UseCount);
