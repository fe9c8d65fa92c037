using EvveVik.Application.Interfaces;
using EvveVik.Application.LegacySql;

namespace EvveVik.Infrastructure.Data.Repositories;

/// <summary>
/// 工号登录与基础资料下拉列表，全部直接读佳为表：
/// jygtab（yx# 工号、xm 姓名、ybm 岗位）、jzmtab（z# 工号、zm 密码）、
/// jbrtab 货商、jlqtab 分类、jmgtab 柜组、jm0tab 系统参数。
/// </summary>
public sealed class EmployeeLoginService : IEmployeeLoginService
{
    public async Task<bool> ExistsAsync(SqlConnection connection, int employeeNumber, CancellationToken cancellationToken = default)
    {
        await using var cmd = new SqlCommand("SELECT COUNT(1) FROM jygtab WITH(NOLOCK) WHERE yx#=@employee AND yx#>0", connection);
        cmd.Parameters.AddWithValue("@employee", employeeNumber);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken)) > 0;
    }

    public async Task<bool> ValidateAsync(SqlConnection connection, int employeeNumber, string password, CancellationToken cancellationToken = default)
    {
        // 权限卡二维码同样取 jzmtab.zm 作为明文密码（工号+密码）
        await using var cmd = new SqlCommand(
            "SELECT TOP 1 RTRIM(ISNULL(zm,'')) FROM jzmtab,jygtab WITH(NOLOCK) WHERE z#=yx# AND z#=@employee AND yx#>0", connection);
        cmd.Parameters.AddWithValue("@employee", employeeNumber);
        var stored = await cmd.ExecuteScalarAsync(cancellationToken);
        return stored is not null and not DBNull
            && string.Equals(Convert.ToString(stored)?.Trim(), password?.Trim(), StringComparison.Ordinal);
    }

    public async Task<string> GetStoreNameAsync(SqlConnection connection, CancellationToken cancellationToken = default)
    {
        // 店名在 C_PARTNERSNAME 列，有才显示：先找出带这一列的表
        await using var find = new SqlCommand(
            "SELECT TOP 1 TABLE_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE COLUMN_NAME='C_PARTNERSNAME' ORDER BY TABLE_NAME", connection);
        if (Convert.ToString(await find.ExecuteScalarAsync(cancellationToken))?.Trim() is not { Length: > 0 } table)
            return string.Empty;
        await using var cmd = new SqlCommand(
            $"SELECT TOP 1 RTRIM(C_PARTNERSNAME) FROM [{table.Replace("]", "]]")}] WITH(NOLOCK) WHERE RTRIM(ISNULL(C_PARTNERSNAME,''))<>''", connection);
        return Convert.ToString(await cmd.ExecuteScalarAsync(cancellationToken))?.Trim() ?? string.Empty;
    }

    public async Task<string> GetEmployeeNameAsync(SqlConnection connection, int employeeNumber, CancellationToken cancellationToken = default)
    {
        await using var cmd = new SqlCommand("SELECT TOP 1 RTRIM(xm) FROM jygtab WITH(NOLOCK) WHERE yx#=@employee AND yx#>0", connection);
        cmd.Parameters.AddWithValue("@employee", employeeNumber);
        return Convert.ToString(await cmd.ExecuteScalarAsync(cancellationToken))?.Trim() ?? string.Empty;
    }

    public Task<IReadOnlyList<string>> GetSuppliersAsync(SqlConnection connection, bool newProductOrderOnly, CancellationToken cancellationToken = default) =>
        // 新品单所在的表在现有代码中没有出现，列表为空时界面会提示先到佳为后台建立新品单
        newProductOrderOnly
            ? Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>())
            : ReadOptionsAsync(connection,
                "SELECT [bx#],RTRIM(mc) FROM jbrtab WITH(NOLOCK) WHERE [bx#]>0 AND [bx#]<10000 AND mc IS NOT NULL AND RTRIM(mc)<>'' AND mc NOT LIKE '*%' ORDER BY [bx#]",
                cancellationToken);

    public Task<IReadOnlyList<string>> GetCategoriesAsync(SqlConnection connection, CancellationToken cancellationToken = default) =>
        ReadOptionsAsync(connection, "SELECT c1,RTRIM(ISNULL(lqm,'')) FROM jlqtab WITH(NOLOCK) WHERE lb=1 AND c1>0 ORDER BY c1", cancellationToken);

    public Task<IReadOnlyList<string>> GetCountersAsync(SqlConnection connection, CancellationToken cancellationToken = default) =>
        ReadOptionsAsync(connection, "SELECT gz,RTRIM(ISNULL(ms,'')) FROM jmgtab WITH(NOLOCK) WHERE gz>0 ORDER BY gz", cancellationToken);

    public async Task<(bool EnableSpecMode, bool ShowBothBarcodes)> GetProductModeAsync(SqlConnection connection, CancellationToken cancellationToken = default)
    {
        await using var cmd = new SqlCommand("SELECT TOP 1 CAST([m_] AS varchar(4000)) FROM jm0tab WITH(NOLOCK) WHERE [l_]=3 AND [d_]=2", connection);
        return ParseProductMode(Convert.ToString(await cmd.ExecuteScalarAsync(cancellationToken)));
    }

    public async Task<int> GetEmployeeRoleAsync(SqlConnection connection, int employeeNumber, CancellationToken cancellationToken = default)
    {
        await using var cmd = new SqlCommand("SELECT TOP 1 ybm FROM jygtab WITH(NOLOCK) WHERE yx#=@employee AND yx#>0", connection);
        cmd.Parameters.AddWithValue("@employee", employeeNumber);
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        return MapRole(value is null or DBNull ? 0 : Convert.ToInt32(value));
    }

    /// <summary>佳为岗位 100/102 为总管，200 为副管，其余为操作员。</summary>
    internal static int MapRole(int code) => code is 100 or 102 ? 100 : code == 200 ? 200 : 0;

    /// <summary>
    /// jm0tab l_=3,d_=2 的 m_：第 19 位 = 一品多商，第 20 位 = 同条码系列（写法见 SaveProductModeAsync），不足 20 位按 '0' 补齐。
    /// </summary>
    internal static (bool, bool) ParseProductMode(string? value)
    {
        var text = (value ?? string.Empty).PadRight(20, '0');
        return (text[18] == '1', text[19] == '1');
    }

    /// <summary>下拉项统一为“编号 - 名称”，调用方按 " - " 拆分。</summary>
    internal static string FormatOption(object code, string? name) => $"{Convert.ToString(code)?.Trim()} - {name?.Trim()}";

    private static async Task<IReadOnlyList<string>> ReadOptionsAsync(SqlConnection connection, string sql, CancellationToken token)
    {
        var result = new List<string>();
        await using var cmd = new SqlCommand(sql, connection);
        await using var reader = await cmd.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
            result.Add(FormatOption(reader.GetValue(0), reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader.GetValue(1))));
        return result;
    }
}
