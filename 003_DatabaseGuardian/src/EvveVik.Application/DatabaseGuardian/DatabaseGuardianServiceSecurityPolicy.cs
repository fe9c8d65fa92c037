namespace EvveVik.Application.DatabaseGuardian;

/// <summary>
/// 守护服务对象的锁定 DACL：只有 SYSTEM 可停止/改配置/删除；管理员只能查询和启动，
/// 已登录用户只能查询。
/// </summary>
public static class DatabaseGuardianServiceSecurityPolicy
{
    public const string LockedDescriptor = "O:SYG:SYD:P(A;;0xF01FF;;;SY)(A;;0x2009D;;;BA)(A;;0x2008D;;;AU)";

    /// <summary>sc sdshow 把 LockedDescriptor 的访问掩码打印成 SDDL 权限代码（0xF01FF、0x2009D、0x2008D）。</summary>
    private const string LockedDacl = "D:P(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;SY)(A;;CCLCSWRPLORC;;;BA)(A;;CCLCSWLORC;;;AU)";

    public static bool IsLockedDescriptor(string? sddl) =>
        string.Equals(ExtractDacl(sddl), LockedDacl, StringComparison.OrdinalIgnoreCase);

    public static void ValidateLockedDescriptor(string? sddl)
    {
        if (!IsLockedDescriptor(sddl))
        {
            throw new InvalidDataException("守护服务对象的安全描述不是固定锁定 DACL：" + sddl);
        }
    }

    /// <summary>取出 SDDL 中的 DACL 段（sc sdshow 可能省略 O:/G:，也可能带 S: 段）。</summary>
    private static string ExtractDacl(string? sddl)
    {
        var text = (sddl ?? string.Empty).Trim();
        var start = text.IndexOf("D:", StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return string.Empty;
        }

        var end = text.IndexOf("S:", start, StringComparison.OrdinalIgnoreCase);
        return (end < 0 ? text[start..] : text[start..end]).Trim();
    }
}
