namespace EvveVik.App;

/// <summary>
/// 乐刷本地设置快照
/// </summary>
public sealed record LeshuaLocalSettings(
    bool Enabled,
    string MerchantId,
    bool PaymentConfigReady);
