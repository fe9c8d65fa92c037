namespace EvveVik.Application.Security;

/// <summary>
/// 后台管理（平台促销）入口的授权：只有已登录平台维护账号的会话才可进入。
/// 代码里没有账号白名单，平台登录本身就是授权凭据；没有会话或账号为空一律拒绝。
/// </summary>
public static class PlatformPromotionAccessPolicy
{
    public static bool IsAuthorized(string? account) => !string.IsNullOrWhiteSpace(account);
}
