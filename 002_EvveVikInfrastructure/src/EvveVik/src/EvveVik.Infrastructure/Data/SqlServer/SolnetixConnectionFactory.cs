/*
 * Finds store connection settings in an ini file, opens a SQL Server connection, and checks
 * whether the database has the schema the application needs. AutoDiscoverStoresAsync hands each
 * candidate ini path to the parser. CreateConnectionAsync builds two connection strings from the
 * same server, catalog, credentials and timeout, and passes both to LegacyClient.SqlConnection
 * before opening it. DetectCapabilityAsync branches on the opened connection's IsLegacy flag. The
 * normal path reads real column lists from the catalog; the legacy path only checks that the
 * tables exist and fills in fixed values. Both paths return a schema hash and a compatibility
 * flag.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using EvveVik.Application.DTOs;
using EvveVik.Application.Interfaces;
using EvveVik.Infrastructure.Configuration;
using LegacyClient = EvveVik.Application.LegacySql;

namespace EvveVik.Infrastructure.Data.SqlServer;

public sealed class SolnetixConnectionFactory(SolnetixIniParser iniParser) : ISolnetixConnectionFactory
{
    /// <summary>
    /// Compatibility needs all four tables. The legacy check loops over this array, but the query
    /// in DetectCapabilityAsync repeats these names literally, so a change here must be made there
    /// too.
    /// </summary>
    private static readonly string[] RequiredTables = ["jbrtab", "jlqtab", "jmgtab", "jsptab"];

    public async Task<IReadOnlyList<SolnetixConnectionInfo>> AutoDiscoverStoresAsync(string? iniPath = null, CancellationToken cancellationToken = default)
    {
        // With no path given, two fixed drive locations are tried first and then the application
        // folder.
        var candidates = iniPath is null
            ? new[] { @"D:\jwforall\jwinip.ini", @"C:\jwforall\jwinip.ini", Path.Combine(AppContext.BaseDirectory, "jwinip.ini") }
            : new[] { iniPath };

        foreach (var candidate in candidates)
        {
            var result = await iniParser.ParseAsync(candidate, cancellationToken);
            // The first candidate that yields at least one entry wins, so a file with no entries
            // falls through to the next candidate.
            if (result.Count > 0) return result;
        }

        return Array.Empty<SolnetixConnectionInfo>();
    }

    public async Task<LegacyClient.SqlConnection> CreateConnectionAsync(ConnectionParameters parameters, CancellationToken cancellationToken = default)
    {
        // The conversion runs even for Windows authentication, and a null password becomes an
        // empty string.
        var password = SecureStringToString(parameters.Password);
        // Any mode other than Windows uses a SQL login; a null UserName throws ArgumentException
        // before any connection is created.
        var authentication = parameters.AuthenticationMode != AuthenticationMode.Windows
            ? $"User ID={parameters.UserName ?? throw new ArgumentException("未提供 MSSQL 用户名。", nameof(parameters))};Password={password};"
            : "Integrated Security=SSPI;";

        // For example, " tcp:srv01,1433 " becomes "srv01,1433". The managed string adds "tcp:"
        // back, and the OLE DB string uses the bare name.
        var server = StripProtocol(parameters.Server);
        var managed = $"Data Source=tcp:{server};Initial Catalog={parameters.Database};{authentication}Connect Timeout={parameters.TimeoutSeconds};Encrypt=False;TrustServerCertificate=True;Application Name=EvveVik;";
        var legacy = $"Provider=SQLOLEDB;Data Source={server};Initial Catalog={parameters.Database};{authentication}Connect Timeout={parameters.TimeoutSeconds};Persist Security Info=False;";
        var connection = new LegacyClient.SqlConnection(managed, legacy);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    public async Task<DatabaseCapability> DetectCapabilityAsync(LegacyClient.SqlConnection connection, CancellationToken cancellationToken = default)
    {
        if (connection.IsLegacy)
        {
            return await DetectLegacyCapabilityAsync(connection, cancellationToken);
        }

        // The batch returns two result sets: one row with the database name and version, then the
        // table and column names of the four tables, ordered by table and column position.
        await using var command = new LegacyClient.SqlCommand("SELECT CONVERT(varchar(128), DB_NAME()), CONVERT(varchar(128), SERVERPROPERTY('ProductVersion'));\nSELECT CONVERT(varchar(128), o.name), CONVERT(varchar(128), c.name)\nFROM sysobjects o JOIN syscolumns c ON c.id=o.id\nWHERE o.xtype='U' AND o.name IN ('jbrtab','jlqtab','jmgtab','jsptab') ORDER BY o.name,c.colid;", connection) { CommandTimeout = 10 };
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        await reader.ReadAsync(cancellationToken);
        var database = ReadText(reader, 0);
        var version = ReadText(reader, 1);

        await reader.NextResultAsync(cancellationToken);
        var tables = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(cancellationToken))
        {
            var table = ReadText(reader, 0);
            var column = ReadText(reader, 1);
            // Rows with a blank table or column name are skipped.
            if (string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(column)) continue;
            if (!tables.TryGetValue(table, out var columns)) tables[table] = columns = [];
            columns.Add(column);
        }

        var sptColumns = tables.GetValueOrDefault("jsptab") ?? [];
        // The column names are sorted case-insensitively before hashing, so the hash tracks which
        // jsptab columns exist but not their order.
        var markerBasis = string.Join("\n", sptColumns.Order(StringComparer.OrdinalIgnoreCase));
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(markerBasis)));
        // For example, if all four tables exist but jsptab lacks "tm", isCompatible is false.
        var isCompatible = RequiredTables.All(tables.ContainsKey)
            && sptColumns.Contains("sx#", StringComparer.OrdinalIgnoreCase)
            && sptColumns.Contains("tm", StringComparer.OrdinalIgnoreCase);
        return new DatabaseCapability(database, version, tables.ToDictionary(x => x.Key, x => (IReadOnlyList<string>)x.Value.AsReadOnly(), StringComparer.OrdinalIgnoreCase), hash, isCompatible);
    }

    private static async Task<DatabaseCapability> DetectLegacyCapabilityAsync(LegacyClient.SqlConnection connection, CancellationToken cancellationToken)
    {
        var tables = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in RequiredTables)
        {
            await using var command = new LegacyClient.SqlCommand("SELECT COUNT(1) FROM sysobjects WITH(NOLOCK) WHERE xtype='U' AND name=@table", connection);
            command.Parameters.AddWithValue("@table", table);
            // A null scalar counts as zero, so the table is treated as missing.
            if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken) ?? 0) > 0)
            {
                // No columns are read here: jsptab is given the two marker columns, and the other
                // tables get empty lists.
                tables[table] = table.Equals("jsptab", StringComparison.OrdinalIgnoreCase) ? ["sx#", "tm"] : [];
            }
        }

        var compatible = RequiredTables.All(tables.ContainsKey);
        // The hash input is a constant, so every legacy connection reports the same marker.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("SQL2000-LEGACY-jsptab:sx#,tm")));
        return new DatabaseCapability("pos", "SQL Server 2000（兼容通道）", tables, hash, compatible);
    }

    /// <summary>
    /// Null and DBNull both become an empty string; other values are converted with the invariant
    /// culture and trimmed.
    /// </summary>
    private static string ReadText(DbDataReader reader, int ordinal) =>
        reader.GetValue(ordinal) is null or DBNull ? string.Empty : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;

    private static string SecureStringToString(System.Security.SecureString? value)
    {
        if (value is null) return string.Empty;
        var ptr = IntPtr.Zero;
        try
        {
            ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            return Marshal.PtrToStringUni(ptr) ?? string.Empty;
        }
        finally
        {
            // The finally block zeroes and frees the unmanaged copy even if reading it back
            // throws.
            if (ptr != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(ptr);
        }
    }

    /// <summary>
    /// Only one leading "tcp:" or "np:" prefix is removed, so an "np:" server is still reached over
    /// "tcp:" in the managed string.
    /// </summary>
    private static string StripProtocol(string server)
    {
        var trimmed = server.Trim();
        return trimmed.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)
            ? trimmed[4..]
            : trimmed.StartsWith("np:", StringComparison.OrdinalIgnoreCase)
                ? trimmed[3..]
                : trimmed;
    }
}
