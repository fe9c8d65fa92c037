/*
 * Declares the asynchronous service contracts for connecting to a store database, importing basic
 * data, updating the application and checking cashier logins. The connection factory produces the
 * SqlConnection that the import and login services take as their first argument, so a caller
 * creates one connection and passes it on. An import runs in two stages: IImportFileReader turns a
 * file into an ImportPlan, which IBasicDataImportService then executes or undoes. Every method
 * accepts an optional CancellationToken that defaults to none.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvveVik.Application.DTOs;
using EvveVik.Application.LegacySql;
using EvveVik.Domain.Enums;

namespace EvveVik.Application.Interfaces;

public interface ISolnetixConnectionFactory
{
    /// <summary>
    /// Builds a connection from ConnectionParameters; DetectCapabilityAsync takes an existing
    /// connection, so a connection must be created before its capability can be checked.
    /// </summary>
    Task<SqlConnection> CreateConnectionAsync(ConnectionParameters parameters, CancellationToken cancellationToken = default);
    Task<DatabaseCapability> DetectCapabilityAsync(SqlConnection connection, CancellationToken cancellationToken = default);
    /// <summary>
    /// 自动发现本机门店和加载本地数据库连接参数
    /// </summary>
    Task<IReadOnlyList<SolnetixConnectionInfo>> AutoDiscoverStoresAsync(string? iniPath = null, CancellationToken cancellationToken = default);
}

public interface IImportFileReader
{
    /// <summary>
    /// The ImportKind selects which kind of plan is read from the file at path; the returned plan
    /// is the input that ExecuteAsync and UndoAsync both take.
    /// </summary>
    Task<ImportPlan> ReadAsync(string path, ImportKind kind, CancellationToken cancellationToken = default);
}

public interface IBasicDataImportService
{
    Task<ImportResult> ExecuteAsync(SqlConnection connection, ImportPlan plan, ImportExecutionOptions? options = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Undo takes the same plan together with the list of imported rows, and returns an int result.
    /// </summary>
    Task<int> UndoAsync(SqlConnection connection, ImportPlan plan, IReadOnlyList<ImportedDataRow> importedRows, CancellationToken cancellationToken = default);
    /// <summary>
    /// The retail price, member price and truncate flags are independent switches, and the outcome
    /// comes back as a string.
    /// </summary>
    Task<string> ProcessPricesAsync(SqlConnection connection, bool retailPrice, bool memberPrice, bool truncate, CancellationToken cancellationToken = default);
}

public interface IUpdateService
{
    Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the UpdateManifest to act on; progress is optional and, when given, receives int
    /// values.
    /// </summary>
    Task DownloadAndInstallAsync(UpdateManifest manifest, IProgress<int>? progress = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// 收银员登录验证服务接口
/// </summary>
public interface IEmployeeLoginService
{
    /// <summary>
    /// 检查员工编号是否存在
    /// </summary>
    Task<bool> ExistsAsync(SqlConnection connection, int employeeNumber, CancellationToken cancellationToken = default);

    /// <summary>
    /// 验证员工登录密码
    /// </summary>
    Task<bool> ValidateAsync(SqlConnection connection, int employeeNumber, string password, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取门店名称
    /// </summary>
    Task<string> GetStoreNameAsync(SqlConnection connection, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取员工姓名
    /// </summary>
    Task<string> GetEmployeeNameAsync(SqlConnection connection, int employeeNumber, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取供应商列表
    /// </summary>
    Task<IReadOnlyList<string>> GetSuppliersAsync(SqlConnection connection, bool newProductOrderOnly, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取品类列表
    /// </summary>
    Task<IReadOnlyList<string>> GetCategoriesAsync(SqlConnection connection, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取柜台列表
    /// </summary>
    Task<IReadOnlyList<string>> GetCountersAsync(SqlConnection connection, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取商品识别模式（enableSpecMode, showBothBarcodes）
    /// </summary>
    Task<(bool EnableSpecMode, bool ShowBothBarcodes)> GetProductModeAsync(SqlConnection connection, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取收银员权限等级
    /// </summary>
    Task<int> GetEmployeeRoleAsync(SqlConnection connection, int employeeNumber, CancellationToken cancellationToken = default);
}
