/*
 * Manages per-employee launcher entries kept in a JWSoftwareLauncher table of the current store
 * database, plus static helpers for password encryption and numeric parsing. Loading first makes
 * sure the table and its later-added columns exist, seeds three default rows for an owner with
 * none, and then reads that owner's rows into SoftwareLaunchers. Save, delete and reorder all
 * filter on the same owner number parsed from EmployeeNumber, and save reloads the list when it
 * finishes. Every query branches on cn.IsLegacy: legacy connections read columns converted to text
 * and send numbers as strings, while other connections use typed values.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using EvveVik.App.ViewModels;
using EvveVik.Application.DTOs;
using EvveVik.Infrastructure.Configuration;
using EvveVik.Application.LegacySql;
using Microsoft.Win32;

namespace EvveVik.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly static object ConnectionLogLock = new object();
    /// <summary>
    /// Fixed set of six feature keys, exposed read-only for callers that gate employee features.
    /// </summary>
    public static IReadOnlyList<string> EmployeeFeatureKeys { get; } = new[]
    {
        "ReceiptManagement",
        "ImportNewProductOrder",
        "ProcessPrices",
        "ManagePackaging",
        "UndoImport",
        "ExternalTools"
    };

    /// <summary>
    /// SHA-256 of the UTF-8 bytes always gives 32 bytes, so Aes runs with a 256-bit key; the key is
    /// computed once per type and shared by encryption and decryption.
    /// </summary>
    private static readonly byte[] LauncherKey = SHA256.HashData(Encoding.UTF8.GetBytes("<launcher-key-placeholder>"));

    public async Task LoadSoftwareLaunchersAsync(CancellationToken token = default)
    {
        await using var cn = await OpenCurrentConnectionAsync(token);
        // Schema step that can run on every load: it creates the table when absent, and adds each
        // listed column only when COL_LENGTH reports it missing, so an older table gains those
        // columns with their defaults.
        await using (var command = new SqlCommand("IF OBJECT_ID(N'JWSoftwareLauncher',N'U') IS NULL EXEC('CREATE TABLE JWSoftwareLauncher(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,DisplayName nvarchar(80) NOT NULL,TargetPath nvarchar(500) NOT NULL,WorkingDirectory nvarchar(500) NOT NULL DEFAULT N'''' ,StoreNumber int NOT NULL DEFAULT 1,UseStoreArgument bit NOT NULL DEFAULT 1,AutoLogin bit NOT NULL DEFAULT 1,EmployeeNo nvarchar(40) NOT NULL,PasswordCipher nvarchar(1000) NOT NULL,WaitMilliseconds int NOT NULL DEFAULT 1500,SortOrder int NOT NULL DEFAULT 0,UpdatedAt datetime NOT NULL DEFAULT GETDATE(),UpdatedBy int NOT NULL DEFAULT 0)'); IF COL_LENGTH('JWSoftwareLauncher','WorkingDirectory') IS NULL EXEC('ALTER TABLE JWSoftwareLauncher ADD WorkingDirectory nvarchar(500) NOT NULL DEFAULT N'''''); IF COL_LENGTH('JWSoftwareLauncher','StoreNumber') IS NULL EXEC('ALTER TABLE JWSoftwareLauncher ADD StoreNumber int NOT NULL DEFAULT 1'); IF COL_LENGTH('JWSoftwareLauncher','UseStoreArgument') IS NULL EXEC('ALTER TABLE JWSoftwareLauncher ADD UseStoreArgument bit NOT NULL DEFAULT 1'); IF COL_LENGTH('JWSoftwareLauncher','AutoLogin') IS NULL EXEC('ALTER TABLE JWSoftwareLauncher ADD AutoLogin bit NOT NULL DEFAULT 1'); IF COL_LENGTH('JWSoftwareLauncher','SortOrder') IS NULL EXEC('ALTER TABLE JWSoftwareLauncher ADD SortOrder int NOT NULL DEFAULT 0')", cn))
            await command.ExecuteNonQueryAsync(token);
        // Owner is the numeric employee number, or 0 when EmployeeNumber does not parse (for
        // example "A12"), so all such users share owner 0.
        int owner = int.TryParse(EmployeeNumber, out var employee) ? employee : 0;
        // A missing store or a store number below 1 both become 1.
        int store = Math.Max(1, SelectedStore?.StoreNumber ?? 1);
        // Seeds three defaults with SortOrder 0, 1 and 2 only when the owner has no rows at all,
        // so after every entry is deleted the defaults return on the next load; AutoLogin is left
        // to its column default.
        await using (var command = new SqlCommand("IF NOT EXISTS(SELECT 1 FROM JWSoftwareLauncher WHERE UpdatedBy=@owner) BEGIN INSERT JWSoftwareLauncher(DisplayName,TargetPath,WorkingDirectory,StoreNumber,UseStoreArgument,EmployeeNo,PasswordCipher,WaitMilliseconds,SortOrder,UpdatedAt,UpdatedBy) VALUES(N'佳为后台',N'D:\\jwpos\\jv800.exe',N'D:\\JwForAll',@store,1,@employee,@password,1500,0,GETDATE(),@owner); INSERT JWSoftwareLauncher(DisplayName,TargetPath,WorkingDirectory,StoreNumber,UseStoreArgument,EmployeeNo,PasswordCipher,WaitMilliseconds,SortOrder,UpdatedAt,UpdatedBy) VALUES(N'佳为金卡',N'D:\\jwpos\\jkzy.exe',N'D:\\JwForAll',@store,1,@employee,@password,1500,1,GETDATE(),@owner); INSERT JWSoftwareLauncher(DisplayName,TargetPath,WorkingDirectory,StoreNumber,UseStoreArgument,EmployeeNo,PasswordCipher,WaitMilliseconds,SortOrder,UpdatedAt,UpdatedBy) VALUES(N'佳为配置',N'D:\\jwpos\\a_conf.exe',N'D:\\JwForAll',@store,1,@employee,@password,1500,2,GETDATE(),@owner); END", cn))
        {
            command.Parameters.AddWithValue("@owner", owner);
            command.Parameters.AddWithValue("@store", store);
            command.Parameters.AddWithValue("@employee", EmployeeNumber.Trim());
            // Seeded rows hold a real ciphertext of the empty string, so decrypting them yields ""
            // instead of failing on non-Base64 text.
            command.Parameters.AddWithValue("@password", EncryptSharedPassword(string.Empty));
            await command.ExecuteNonQueryAsync(token);
        }
        // The legacy branch converts each column to varchar so the reader returns text, which is
        // parsed back below.
        var sql = cn.IsLegacy
            ? "SELECT CONVERT(varchar(20),Id),CONVERT(varchar(80),RTRIM(DisplayName)),CONVERT(varchar(500),RTRIM(TargetPath)),CONVERT(varchar(500),RTRIM(WorkingDirectory)),CONVERT(varchar(20),StoreNumber),CONVERT(varchar(5),UseStoreArgument),CONVERT(varchar(5),AutoLogin),CONVERT(varchar(40),RTRIM(EmployeeNo)),CONVERT(varchar(1000),RTRIM(PasswordCipher)),CONVERT(varchar(20),WaitMilliseconds) FROM JWSoftwareLauncher WHERE UpdatedBy=@owner ORDER BY SortOrder,Id"
            : "SELECT Id,RTRIM(DisplayName),RTRIM(TargetPath),RTRIM(WorkingDirectory),StoreNumber,UseStoreArgument,AutoLogin,RTRIM(EmployeeNo),RTRIM(PasswordCipher),WaitMilliseconds FROM JWSoftwareLauncher WHERE UpdatedBy=@owner ORDER BY SortOrder,Id";
        await using var query = new SqlCommand(sql, cn);
        query.Parameters.AddWithValue("@owner", owner);
        await using var reader = await query.ExecuteReaderAsync(token);
        var launchers = new List<SoftwareLauncher>();
        // In legacy mode the bit columns arrive as text, and only "1" or "True" count as true;
        // int.Parse throws on non-numeric text.
        while (await reader.ReadAsync(token))
            if (cn.IsLegacy)
                launchers.Add(new SoftwareLauncher(int.Parse(Text(0)), Text(1), Text(2), Text(3), int.Parse(Text(4)), Text(5) is "1" or "True", Text(6) is "1" or "True", Text(7), Text(8), int.Parse(Text(9))));
            else
                launchers.Add(new SoftwareLauncher(reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetInt32(4), reader.GetBoolean(5), reader.GetBoolean(6), reader.GetString(7), reader.GetString(8), reader.GetInt32(9)));
        // The whole collection is replaced by the freshly read list in one call.
        SoftwareLaunchers.ReplaceRange(launchers);

        // Reads a column as a trimmed string; a null conversion result becomes the empty string.
        string Text(int index) => Convert.ToString(reader.GetValue(index))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Inserts a new row when existing is null, otherwise updates that row, but only if it belongs
    /// to the current owner.
    /// </summary>
    public async Task SaveSoftwareLauncherAsync(SoftwareLauncher? existing, string displayName, string targetPath, string workingDirectory, int storeNumber, bool useStoreArgument, bool autoLogin, string loginEmployee, string password, int waitMilliseconds, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(targetPath))
            throw new InvalidOperationException("软件名称和程序路径不能为空。");
        // A blank password on an edit keeps the stored cipher; a new entry always encrypts what
        // was given, including "", so every row stays decryptable. Whitespace is not treated as
        // blank here.
        var cipher = string.IsNullOrEmpty(password) && existing is not null ? existing.PasswordCipher : EncryptSharedPassword(password);
        await using var cn = await OpenCurrentConnectionAsync(token);
        // The legacy SQL wraps each parameter in CONVERT because N sends the numbers as strings.
        var sql = cn.IsLegacy
            ? existing is null
                ? "INSERT INTO JWSoftwareLauncher(DisplayName,TargetPath,WorkingDirectory,StoreNumber,UseStoreArgument,AutoLogin,EmployeeNo,PasswordCipher,WaitMilliseconds,SortOrder,UpdatedAt,UpdatedBy) VALUES(CONVERT(nvarchar(80),@name),CONVERT(nvarchar(500),@path),CONVERT(nvarchar(500),@working),CONVERT(int,@store),CONVERT(bit,@useStore),CONVERT(bit,@autoLogin),CONVERT(nvarchar(40),@employee),CONVERT(nvarchar(1000),@password),CONVERT(int,@wait),CONVERT(int,@sort),GETDATE(),CONVERT(int,@operator))"
                : "UPDATE JWSoftwareLauncher SET DisplayName=CONVERT(nvarchar(80),@name),TargetPath=CONVERT(nvarchar(500),@path),WorkingDirectory=CONVERT(nvarchar(500),@working),StoreNumber=CONVERT(int,@store),UseStoreArgument=CONVERT(bit,@useStore),AutoLogin=CONVERT(bit,@autoLogin),EmployeeNo=CONVERT(nvarchar(40),@employee),PasswordCipher=CONVERT(nvarchar(1000),@password),WaitMilliseconds=CONVERT(int,@wait),UpdatedAt=GETDATE() WHERE Id=CONVERT(int,@id) AND UpdatedBy=CONVERT(int,@operator)"
            : existing is null
                ? "INSERT INTO JWSoftwareLauncher(DisplayName,TargetPath,WorkingDirectory,StoreNumber,UseStoreArgument,AutoLogin,EmployeeNo,PasswordCipher,WaitMilliseconds,SortOrder,UpdatedAt,UpdatedBy) VALUES(@name,@path,@working,@store,@useStore,@autoLogin,@employee,@password,@wait,@sort,GETDATE(),@operator)"
                : "UPDATE JWSoftwareLauncher SET DisplayName=@name,TargetPath=@path,WorkingDirectory=@working,StoreNumber=@store,UseStoreArgument=@useStore,AutoLogin=@autoLogin,EmployeeNo=@employee,PasswordCipher=@password,WaitMilliseconds=@wait,UpdatedAt=GETDATE() WHERE Id=@id AND UpdatedBy=@operator";
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@name", displayName.Trim());
        cmd.Parameters.AddWithValue("@path", targetPath.Trim());
        cmd.Parameters.AddWithValue("@working", workingDirectory.Trim());
        // A negative store number is stored as 0; unlike loading, 0 is not raised to 1 here.
        cmd.Parameters.AddWithValue("@store", N(Math.Max(0, storeNumber)));
        cmd.Parameters.AddWithValue("@useStore", N(useStoreArgument ? 1 : 0));
        cmd.Parameters.AddWithValue("@autoLogin", N(autoLogin ? 1 : 0));
        cmd.Parameters.AddWithValue("@employee", loginEmployee.Trim());
        cmd.Parameters.AddWithValue("@password", cipher);
        // The wait time is kept within 300 to 30000 ms, so 100 becomes 300 and 60000 becomes
        // 30000.
        cmd.Parameters.AddWithValue("@wait", N(Math.Clamp(waitMilliseconds, 300, 30000)));
        if (existing is null)
        {
            // A new entry sorts after those already loaded: with three entries ordered 0 to 2 it
            // gets 3.
            cmd.Parameters.AddWithValue("@sort", N(SoftwareLaunchers.Count));
            cmd.Parameters.AddWithValue("@operator", N(int.TryParse(EmployeeNumber, out var employee) ? employee : 0));
        }
        else
        {
            cmd.Parameters.AddWithValue("@id", N(existing.Id));
            // Because the update also matches on UpdatedBy, a row owned by someone else is left
            // unchanged, and no error is raised since the affected-row count is not checked.
            cmd.Parameters.AddWithValue("@operator", N(int.TryParse(EmployeeNumber, out var employee) ? employee : 0));
        }
        await cmd.ExecuteNonQueryAsync(token);
        // Reloading picks up the new Id and the stored values.
        await LoadSoftwareLaunchersAsync(token);

        // Legacy connections get numbers formatted with the invariant culture; other connections
        // get the int itself.
        object N(int value) => cn.IsLegacy ? value.ToString(CultureInfo.InvariantCulture) : value;
    }

    /// <summary>
    /// Deletes only the current owner's row, and removes the item from the in-memory list only when
    /// the database reports a deleted row.
    /// </summary>
    public async Task DeleteSoftwareLauncherAsync(SoftwareLauncher launcher, CancellationToken token = default)
    {
        await using var cn = await OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand("DELETE FROM JWSoftwareLauncher WHERE Id=@id AND UpdatedBy=@owner", cn);
        cmd.Parameters.AddWithValue("@id", launcher.Id);
        cmd.Parameters.AddWithValue("@owner", int.TryParse(EmployeeNumber, out var employee) ? employee : 0);
        if (await cmd.ExecuteNonQueryAsync(token) > 0)
            SoftwareLaunchers.Remove(launcher);
    }

    public string GetSoftwarePassword(SoftwareLauncher launcher)
    {
        // Throws when the stored cipher is not valid Base64 or fails to decrypt.
        return DecryptSharedPassword(launcher.PasswordCipher);
    }

    public async Task GenerateDefaultLabelLauncherAsync(CancellationToken token = default)
    {
        // Only a chief manager may generate this launcher; other users get an exception before any
        // database work.
        if (!IsChiefManager)
            throw new InvalidOperationException("只有总管或已登录的维护人员可以生成默认标签功能。");
        // Detects an existing entry by file name only, ignoring surrounding quotes and letter
        // case, and checks only the owner's loaded list.
        if (SoftwareLaunchers.Any(x => string.Equals(Path.GetFileName(x.TargetPath.Trim().Trim('"')), "Print.exe", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("已经存在标签打印快捷键。如需重新生成，请先删除原标签快捷键。");
        // Created without a store argument or auto login, with an empty password, a 500 ms wait
        // and a store number of at least 1.
        await SaveSoftwareLauncherAsync(null, "标签打印",
            Path.Combine(LabelProgramSyncService.DefaultRoot, "Print.exe"),
            LabelProgramSyncService.DefaultRoot, Math.Max(1, SelectedStore?.StoreNumber ?? 1),
            false, false, EmployeeNumber, string.Empty, 500, token);
    }

    public async Task GenerateDefaultScaleLauncherAsync(CancellationToken token = default)
    {
        // Same guard and duplicate check as the label launcher, applied to the scale program.
        if (!IsChiefManager)
            throw new InvalidOperationException("只有总管或已登录的维护人员可以生成传秤功能。");
        if (SoftwareLaunchers.Any(x => string.Equals(Path.GetFileName(x.TargetPath.Trim().Trim('"')), "ScaleManageServer.exe", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("已经存在传秤快捷键。如需重新生成，请先删除原传秤快捷键。");
        await SaveSoftwareLauncherAsync(null, "电子秤数据同步",
            Path.Combine(ExternalToolPackageService.ScaleRoot, "ScaleManageServer.exe"),
            ExternalToolPackageService.ScaleRoot, Math.Max(1, SelectedStore?.StoreNumber ?? 1),
            false, false, EmployeeNumber, string.Empty, 500, token);
    }

    public string GetCurrentOleDbConnectionString()
    {
        // Requires stored connection parameters; it throws when the store database has not been
        // connected.
        var p = _connectionParameters ?? throw new InvalidOperationException("当前门店数据库尚未连接。");
        // The builder quotes values as needed, so a server or password containing ';' still yields
        // a valid string.
        var oleDb = new DbConnectionStringBuilder
        {
            ["Provider"] = "SQLOLEDB.1",
            ["Persist Security Info"] = true,
            ["Initial Catalog"] = p.Database,
            ["Data Source"] = p.Server
        };
        // Windows authentication uses SSPI and adds no user or password.
        if (p.AuthenticationMode == AuthenticationMode.WindowsAuthentication)
            oleDb["Integrated Security"] = "SSPI";
        else
        {
            oleDb["User ID"] = p.UserName ?? string.Empty;
            var password = nint.Zero;
            try
            {
                // The SecureString is copied into an unmanaged BSTR to read it, and the finally
                // block zeroes and frees that copy even when the conversion throws.
                password = Marshal.SecureStringToBSTR(p.Password);
                oleDb["Password"] = Marshal.PtrToStringBSTR(password);
            }
            finally
            {
                if (password != nint.Zero)
                    Marshal.ZeroFreeBSTR(password);
            }
        }
        return oleDb.ConnectionString;
    }

    /// <summary>
    /// Stores the current in-memory order by giving each entry its list index as SortOrder.
    /// </summary>
    public async Task SaveSoftwareLauncherOrderAsync(CancellationToken token = default)
    {
        // An empty list returns early, since IN () would not be valid SQL.
        if (SoftwareLaunchers.Count == 0) return;
        // For Ids [7, 3] this builds "WHEN 7 THEN 0 WHEN 3 THEN 1" and the list "7,3"; the Ids are
        // ints, so only digits enter the text.
        var cases = string.Join(" ", SoftwareLaunchers.Select((launcher, index) => $"WHEN {launcher.Id} THEN {index}"));
        var ids = string.Join(",", SoftwareLaunchers.Select(x => x.Id));
        await using var cn = await OpenCurrentConnectionAsync(token);
        // Rows not named in the CASE keep their SortOrder, and only the owner's rows are touched.
        await using var cmd = new SqlCommand($"UPDATE JWSoftwareLauncher SET SortOrder=CASE Id {cases} ELSE SortOrder END WHERE UpdatedBy=@owner AND Id IN ({ids})", cn);
        cmd.Parameters.AddWithValue("@owner", int.TryParse(EmployeeNumber, out var employee) ? employee : 0);
        await cmd.ExecuteNonQueryAsync(token);
    }

    public async Task<IReadOnlyList<string>> GetSharedLabelProgramPathsAsync(CancellationToken token = default)
    {
        await using var cn = await OpenCurrentConnectionAsync(token);
        // There is no owner filter, so label program paths from every user are returned, newest
        // first; any path ending in print.exe, in any letter case, matches.
        const string SharedLabelProgramsSql = "SELECT RTRIM(TargetPath) FROM JWSoftwareLauncher WHERE LOWER(RIGHT(RTRIM(TargetPath),9))='print.exe' ORDER BY UpdatedAt DESC,Id DESC";
        var sql = cn.IsLegacy ? "SELECT CONVERT(varchar(500),RTRIM(TargetPath)) FROM JWSoftwareLauncher WHERE LOWER(RIGHT(RTRIM(TargetPath),9))='print.exe' ORDER BY UpdatedAt DESC,Id DESC" : SharedLabelProgramsSql;
        await using var cmd = new SqlCommand(sql, cn);
        await using var reader = await cmd.ExecuteReaderAsync(token);
        var paths = new List<string>();
        while (await reader.ReadAsync(token))
        {
            var path = Convert.ToString(reader.GetValue(0))?.Trim();
            // Duplicates are dropped case-insensitively, so the first and newest spelling of each
            // path is kept.
            if (!string.IsNullOrWhiteSpace(path) && !paths.Contains(path, StringComparer.OrdinalIgnoreCase))
                paths.Add(path);
        }
        return paths;
    }

    /// <summary>
    /// Each call draws a fresh random IV and returns Base64 of the 16-byte IV followed by the
    /// ciphertext under the default CBC mode with PKCS7 padding; encrypting "" gives 16 + 16 bytes,
    /// which is 44 Base64 characters.
    /// </summary>
    internal static string EncryptSharedPassword(string value)
    {
        using var aes = Aes.Create();
        aes.Key = LauncherKey;
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        var plain = Encoding.UTF8.GetBytes(value);
        var encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);
        return Convert.ToBase64String(aes.IV.Concat(encrypted).ToArray());
    }

    private static string DecryptSharedPassword(string value)
    {
        // Reverses EncryptSharedPassword: the first 16 bytes are the IV and the rest is
        // ciphertext; input that is short or damaged throws.
        var bytes = Convert.FromBase64String(value);
        using var aes = Aes.Create();
        aes.Key = LauncherKey;
        aes.IV = bytes[..16];
        using var decryptor = aes.CreateDecryptor();
        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 16, bytes.Length - 16));
    }

    internal static long ParseLeadingNumber(string text, long fallback = 0L)
    {
        // Parses the text before the first " - ": "123 - Name" gives 123, while "123-Name", "abc"
        // or null give the fallback.
        return long.TryParse((text ?? "").Split(" - ", StringSplitOptions.None)[0], out var value) ? value : fallback;
    }

    internal static double GetNumericTypeMaximum(string type, int precision, int scale)
    {
        // Largest value a SQL numeric type can hold; decimal(5,2) gives 10^3 - 10^-2 = 999.99, and
        // an unknown type or precision not above scale gives 0.
        return type switch
        {
            "tinyint" => 255d,
            "smallint" => 32767d,
            "int" => 2147483647d,
            "bigint" => 9223372036854775807d,
            "smallmoney" => 214748.3647,
            "money" => 922337203685477.5807,
            "decimal" or "numeric" when precision > scale => Math.Pow(10d, precision - scale) - Math.Pow(10d, -scale),
            _ => 0d
        };
    }
}
