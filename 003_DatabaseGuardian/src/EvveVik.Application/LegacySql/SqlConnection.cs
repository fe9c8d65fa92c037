using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Runtime.ExceptionServices;

namespace EvveVik.Application.LegacySql;

/// <summary>
/// 双通道连接：先用 Microsoft.Data.SqlClient；连不上（SQL Server 2000 的 TDS 太旧）时改用 OLE DB（SQLOLEDB），
/// 此后 <see cref="IsLegacy"/> 为 true，调用方据此改用 sysobjects/syscolumns 等旧写法。
/// </summary>
public sealed class SqlConnection(string managedConnectionString, string legacyOleDbConnectionString) : IDisposable, IAsyncDisposable
{
    internal DbConnection? Inner { get; private set; }
    internal SqlTransaction? CurrentTransaction { get; set; }

    public bool IsLegacy { get; private set; }

    public async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        var managed = new Microsoft.Data.SqlClient.SqlConnection(managedConnectionString);
        try
        {
            await managed.OpenAsync(cancellationToken);
            Inner = managed;
            IsLegacy = false;
            return;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && ex is not OperationCanceledException)
        {
            await managed.DisposeAsync();
            OleDbConnection? legacy = null;
            try
            {
                legacy = new OleDbConnection(legacyOleDbConnectionString);
                await legacy.OpenAsync(cancellationToken);
            }
            catch (PlatformNotSupportedException)
            {
                ExceptionDispatchInfo.Throw(ex);   // 非 Windows 没有 OLE DB：报原来的 SqlClient 错误
            }
            catch
            {
                if (legacy is not null) await legacy.DisposeAsync();
                throw;
            }
            Inner = legacy;
            IsLegacy = true;
        }
        catch
        {
            await managed.DisposeAsync();
            throw;
        }
    }

    public Task<SqlTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default) =>
        BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken);

    public async Task<SqlTransaction> BeginTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default)
    {
        var inner = Inner ?? throw new InvalidOperationException("连接尚未打开。");
        var transaction = new SqlTransaction(this, await inner.BeginTransactionAsync(isolationLevel, cancellationToken));
        CurrentTransaction = transaction;
        return transaction;
    }

    public void Dispose() => Inner?.Dispose();

    public ValueTask DisposeAsync() => Inner?.DisposeAsync() ?? ValueTask.CompletedTask;
}

public sealed class SqlTransaction : IDisposable, IAsyncDisposable
{
    private readonly SqlConnection _connection;

    internal SqlTransaction(SqlConnection connection, DbTransaction inner)
    {
        _connection = connection;
        Inner = inner;
    }

    internal DbTransaction Inner { get; }

    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        await Inner.CommitAsync(cancellationToken);
        Release();
    }

    public async Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        await Inner.RollbackAsync(cancellationToken);
        Release();
    }

    public void Dispose()
    {
        Release();
        Inner.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Release();
        return Inner.DisposeAsync();
    }

    private void Release()
    {
        if (ReferenceEquals(_connection.CurrentTransaction, this)) _connection.CurrentTransaction = null;
    }
}

/// <summary>按调用方自己的方式打开“当前门店”的连接。</summary>
public sealed class SqlConnectionOptions(Func<CancellationToken, Task<SqlConnection>> openCurrentConnection)
{
    public Task<SqlConnection> OpenCurrentConnectionAsync(CancellationToken cancellationToken = default) =>
        openCurrentConnection(cancellationToken);
}

/// <summary>两种提供程序的数据库错误统一成这一种；<see cref="Number"/> 是 SQL Server 的错误号（2601/2627 = 重复键）。</summary>
public sealed class SqlException(string message, int number, Exception? innerException) : DbException(message, innerException)
{
    public int Number { get; } = number;
}
