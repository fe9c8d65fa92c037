namespace EvveVik.Application.Security;

/// <summary>
/// 员工功能权限的统一判定。
/// 总管（或维护人员）始终允许；全局参数 Permission.* 是允许角色列表（如 "100,200"、"100"）或 "ALL"；
/// 副管（200）默认开放除收款管理外的功能，但全局角色列表不含 200 时属于系统级关闭，单人授权也不能打开；
/// 单个员工的 EmployeePermission.{工号}.{功能}（0/1）优先于默认值。
/// </summary>
public static class EmployeeFeaturePermissionPolicy
{
    public static bool IsAllowed(bool isChief, int role, string feature, bool? employeeValue, string? globalValue)
    {
        if (isChief)
            return true;

        var global = globalValue?.Trim() ?? string.Empty;
        var allowsAll = global.Equals("ALL", StringComparison.OrdinalIgnoreCase);
        if (role == 200 && global.Length > 0 && !allowsAll
            && !global.Split(',', StringSplitOptions.TrimEntries).Contains("200"))
            return false;

        if (employeeValue is { } value)
            return value;
        return allowsAll || role == 200 && feature != "ReceiptManagement";
    }
}
