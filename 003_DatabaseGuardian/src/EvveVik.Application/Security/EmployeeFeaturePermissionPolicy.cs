namespace EvveVik.Application.Security;

/// <summary>
/// 员工功能权限的统一判定。
/// 总管（或维护人员临时全权限）始终允许；其余按员工单独设置（有则优先），否则按角色默认：
/// 总管 100 全部，副管 200 除“收货管理”外全部，普通操作员无。
/// 系统级参数 Permission.*（"ALL" 或允许的角色列表，如 "100,200"）在此之上仍然限制。
/// </summary>
public static class EmployeeFeaturePermissionPolicy
{
    public static bool IsAllowed(bool isChief, int role, string feature, bool? employeeValue, string? globalValue)
    {
        if (isChief) return true;
        var allowed = employeeValue ?? role switch
        {
            100 => true,
            200 => !string.Equals(feature, "ReceiptManagement", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
        if (!allowed || string.IsNullOrWhiteSpace(globalValue)) return allowed;
        var roles = globalValue.Trim();
        return roles.Equals("ALL", StringComparison.OrdinalIgnoreCase)
            || roles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(role.ToString());
    }
}
