using System.Data.Common;
using System.Data.OleDb;
using System.Text;

namespace EvveVik.Application.LegacySql;

public sealed class SqlCommand(string commandText, SqlConnection connection, SqlTransaction? transaction = null) : IDisposable, IAsyncDisposable
{
    private DbCommand? _inner;

    public int CommandTimeout { get; set; } = 30;

    public SqlParameterCollection Parameters { get; } = new();

    public Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken = default) =>
        RunAsync(false, command => command.ExecuteNonQueryAsync(cancellationToken));

    public Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken = default) =>
        RunAsync(true, command => command.ExecuteScalarAsync(cancellationToken));

    public Task<DbDataReader> ExecuteReaderAsync(CancellationToken cancellationToken = default) =>
        RunAsync(true, command => command.ExecuteReaderAsync(cancellationToken));

    public void Dispose() => _inner?.Dispose();

    public ValueTask DisposeAsync() => _inner?.DisposeAsync() ?? ValueTask.CompletedTask;

    private async Task<T> RunAsync<T>(bool returnsRows, Func<DbCommand, Task<T>> execute)
    {
        _inner?.Dispose();
        _inner = Build(returnsRows);
        try
        {
            return await execute(_inner);
        }
        catch (Microsoft.Data.SqlClient.SqlException ex)
        {
            throw new SqlException(ex.Message, ex.Number, ex);
        }
        catch (OleDbException ex)
        {
            throw new SqlException(ex.Message, ex.Errors.Count > 0 ? ex.Errors[0].NativeError : 0, ex);
        }
    }

    private DbCommand Build(bool returnsRows)
    {
        var inner = connection.Inner ?? throw new InvalidOperationException("连接尚未打开。");
        var command = inner.CreateCommand();
        command.CommandTimeout = CommandTimeout;
        command.Transaction = (transaction ?? connection.CurrentTransaction)?.Inner;
        if (!connection.IsLegacy)
        {
            command.CommandText = commandText;
            foreach (var parameter in Parameters.Items)
            {
                var p = command.CreateParameter();
                p.ParameterName = parameter.ParameterName;
                p.Value = parameter.Value ?? DBNull.Value;
                command.Parameters.Add(p);
            }
            return command;
        }

        // SQLOLEDB 只认位置参数 ?：按正文出现顺序逐个绑定（同名重复出现就重复绑定）
        var text = RewriteForOleDb(commandText, out var names);
        command.CommandText = returnsRows ? "SET NOCOUNT ON;" + text : text;
        foreach (var name in names)
        {
            var parameter = Parameters.Find(name) ?? throw new InvalidOperationException($"SQL 中的参数 {name} 没有赋值。");
            var p = (OleDbParameter)command.CreateParameter();
            p.ParameterName = name;
            p.Value = parameter.Value ?? DBNull.Value;
            if (ToOleDbType(parameter.Value) is { } type) p.OleDbType = type;
            command.Parameters.Add(p);
        }
        return command;
    }

    internal static OleDbType? ToOleDbType(object? value) => value switch
    {
        null or DBNull or string => OleDbType.VarWChar,
        int => OleDbType.Integer,
        long => OleDbType.BigInt,
        short => OleDbType.SmallInt,
        decimal => OleDbType.Decimal,
        double => OleDbType.Double,
        bool => OleDbType.Boolean,
        DateTime => OleDbType.DBTimeStamp,
        byte[] => OleDbType.LongVarBinary,
        Guid => OleDbType.Guid,
        _ => null,
    };

    /// <summary>
    /// 把 @name 改成 ?，跳过 '…'/N'…' 字符串、[…] 标识符、--/块注释和 @@SPID 之类的系统函数；
    /// <paramref name="names"/> 按出现顺序列出每个参数。
    /// </summary>
    internal static string RewriteForOleDb(string text, out List<string> names)
    {
        names = [];
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            int end;
            if (c == '\'') end = text.IndexOf('\'', i + 1);
            else if (c == '[') end = text.IndexOf(']', i + 1);
            else if (c == '-' && i + 1 < text.Length && text[i + 1] == '-') end = text.IndexOf('\n', i);
            else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*') end = text.IndexOf("*/", i + 2, StringComparison.Ordinal) is var e and >= 0 ? e + 1 : -1;
            else if (c == '@')
            {
                var j = i + 1;
                if (j < text.Length && text[j] == '@')
                {
                    while (j + 1 < text.Length && IsNameChar(text[j + 1])) j++;
                    sb.Append(text, i, j - i + 1);
                    i = j;
                    continue;
                }
                while (j < text.Length && IsNameChar(text[j])) j++;
                if (j == i + 1)
                {
                    sb.Append(c);
                    continue;
                }
                names.Add(text[i..j]);
                sb.Append('?');
                i = j - 1;
                continue;
            }
            else
            {
                sb.Append(c);
                continue;
            }

            if (end < 0) end = text.Length - 1;
            sb.Append(text, i, end - i + 1);
            i = end;
        }
        return sb.ToString();
    }

    private static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '#' or '$';
}

public sealed class SqlParameter(string parameterName, object? value)
{
    public string ParameterName { get; } = parameterName;
    public object? Value { get; set; } = value;
}

public sealed class SqlParameterCollection
{
    internal List<SqlParameter> Items { get; } = [];

    public SqlParameter AddWithValue(string parameterName, object? value)
    {
        var parameter = new SqlParameter(parameterName, value);
        Items.Add(parameter);
        return parameter;
    }

    public object? this[string parameterName]
    {
        get => (Find(parameterName) ?? throw new IndexOutOfRangeException(parameterName)).Value;
        set => (Find(parameterName) ?? AddWithValue(parameterName, null)).Value = value;
    }

    internal SqlParameter? Find(string parameterName) =>
        Items.Find(x => string.Equals(x.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
}
