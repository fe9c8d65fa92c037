namespace EvveVik.Application.DTOs;

/// <summary>
/// 当前选择的门店对应的嘉为连接做了什么 + 它显示成什么。<br/>
/// 纯数据、与 UI 框架无关、能直接单测。
/// </summary>
public sealed record SolnetixConnectionInfo(
    int StoreNumber,
    string LocalAddress,
    string Server,
    string IniPath,
    string StoreName = "",   // C_PARTNERSNAME：有才显示
    bool? IsReachable = null,
    string ConnectionStatus = "")   // 连不上时的具体原因
{
    /// <summary>
    /// - 成功且有名：展示嘉为店名；
    /// - 成功没名：「连接正常」；
    /// - 连不上：有具体原因就带原因，否则「数据库连接失败（点击设置）」；
    /// - 还没测：「检测中…」。
    /// </summary>
    public string DisplayName => IsReachable switch
    {
        true when !string.IsNullOrWhiteSpace(StoreName) => $"{StoreNumber} - {StoreName}",
        true => $"{StoreNumber} - 连接正常",
        false when !string.IsNullOrWhiteSpace(ConnectionStatus) => $"{StoreNumber} - {ConnectionStatus}",
        false => $"{StoreNumber} - 数据库连接失败（点击设置）",
        null => $"{StoreNumber} - 检测中…",
    };
}
