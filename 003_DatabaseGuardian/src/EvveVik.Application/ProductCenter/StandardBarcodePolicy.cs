namespace EvveVik.Application.ProductCenter;

/// <summary>
/// 判断一个本地条码能否作为标准商品条码上传到商品中心：
/// 不能为空、不能是按货号生成的自编码，必须是 8/12/13/14 位数字且校验位正确（GTIN）。
/// </summary>
public static class StandardBarcodePolicy
{
    public static bool IsUploadable(string? barcode, string? productCode)
    {
        var text = barcode?.Trim() ?? string.Empty;
        if (text.Length is not (8 or 12 or 13 or 14) || !text.All(char.IsAsciiDigit))
            return false;
        if (string.Equals(text, productCode?.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;

        // GTIN 校验位：自右向左（不含校验位）奇数位乘 3，偶数位乘 1
        var sum = 0;
        var weight = 3;
        for (var i = text.Length - 2; i >= 0; i--, weight = 4 - weight)
            sum += (text[i] - '0') * weight;
        return (10 - sum % 10) % 10 == text[^1] - '0';
    }
}
