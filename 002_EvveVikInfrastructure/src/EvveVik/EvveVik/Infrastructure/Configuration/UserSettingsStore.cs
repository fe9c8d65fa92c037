/*
 * Keeps per-user settings in one JSON file: the last store used, stores that connected
 * successfully, saved logins and an auto-start flag. Each public method reads the whole record
 * through LoadAsync, changes a copy with a with-expression, and writes the whole record back
 * through SaveAsync. Passwords are stored as base64 of data protected for the current Windows
 * user, so only that account can read them back. Load methods catch any exception and return null,
 * empty or a default, while save methods let errors propagate.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvveVik.Application.DTOs;

namespace EvveVik.Infrastructure.Configuration;

public sealed class UserSettingsStore
{
    public async Task<int?> LoadLastStoreAsync(CancellationToken token = default)
    {
        if (!File.Exists(FilePath))
        {
            return null;
        }

        // A corrupt or unreadable file gives null here instead of an exception.
        try
        {
            return (await LoadAsync(token))?.LastStoreNumber;
        }
        catch
        {
            return null;
        }
    }

    public async Task SaveLastStoreAsync(int storeNumber, CancellationToken token = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // With no file, a fresh record is built, and the with-expression below then sets the store
        // number.
        var current = await LoadAsync(token) ?? new UserSettings(storeNumber);
        await SaveAsync(current with { LastStoreNumber = storeNumber }, token);
    }

    public async Task<IReadOnlyList<SolnetixConnectionInfo>> LoadSavedStoresAsync(CancellationToken token = default)
    {
        try
        {
            var value = await LoadAsync(token);
            // The last two constructor arguments are always null and an empty string. The order is
            // the stored order, which SaveSuccessfulStoreAsync keeps newest-first.
            return value?.SavedStores?.Select(x => new SolnetixConnectionInfo(x.StoreNumber, x.LocalAddress, x.Server, x.IniPath, x.StoreName, null, "")).ToArray()
                ?? Array.Empty<SolnetixConnectionInfo>();
        }
        catch
        {
            return Array.Empty<SolnetixConnectionInfo>();
        }
    }

    public async Task SaveSuccessfulStoreAsync(SolnetixConnectionInfo store, CancellationToken token = default)
    {
        var current = await LoadAsync(token) ?? new UserSettings(store.StoreNumber);
        // Drops any entry with the same store number and server (case-insensitive), so a repeat
        // login replaces the entry. Store 5 on "SRV" replaces 5 on "srv" but keeps 5 on another
        // server.
        var saved = (current.SavedStores ?? Array.Empty<SavedStore>())
            .Where(x => x.StoreNumber != store.StoreNumber || !string.Equals(x.Server, store.Server, StringComparison.OrdinalIgnoreCase)).ToList();
        // LastLoginAt uses local time, and the list is sorted on it below, newest first.
        saved.Add(new SavedStore(store.StoreNumber, store.LocalAddress, store.Server, store.IniPath, store.StoreName, DateTime.Now));
        await SaveAsync(current with
        {
            LastStoreNumber = store.StoreNumber,
            LastStoreKey = StoreKey(store),
            SavedStores = saved.OrderByDescending(x => x.LastLoginAt).ToArray()
        }, token);
    }

    public async Task<string?> LoadLastStoreKeyAsync(CancellationToken token = default)
    {
        try { return (await LoadAsync(token))?.LastStoreKey; }
        catch { return null; }
    }

    /// <summary>
    /// Trimmed, upper-cased server plus "|" plus the number, so " srv01 " and 12 give "SRV01|12".
    /// </summary>
    public static string StoreKey(SolnetixConnectionInfo store) => $"{store.Server.Trim().ToUpperInvariant()}|{store.StoreNumber}";

    public async Task<(string EmployeeNumber, string Password)?> LoadLoginAsync(SolnetixConnectionInfo? store = null, CancellationToken token = default)
    {
        try
        {
            var value = await LoadAsync(token);
            // Looks for a per-store login only when a store is given. Without one, or with no
            // match, the top-level EmployeeNumber and EncryptedPassword are used.
            var saved = store is null ? null : value?.SavedLogins?.FirstOrDefault(x => string.Equals(x.StoreKey, StoreKey(store), StringComparison.OrdinalIgnoreCase));
            var employeeNumber = saved?.EmployeeNumber ?? value?.EmployeeNumber;
            var encrypted = saved?.EncryptedPassword ?? value?.EncryptedPassword;
            if (string.IsNullOrWhiteSpace(employeeNumber) || string.IsNullOrWhiteSpace(encrypted))
            {
                return null;
            }

            // Throws for data protected under another user or for bad base64, and the catch turns
            // that into null.
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser);
            return (employeeNumber, Encoding.UTF8.GetString(bytes));
        }
        catch
        {
            return null;
        }
    }

    public async Task SaveLoginAsync(SolnetixConnectionInfo? store, string employeeNumber, string password, bool remember, CancellationToken token = default)
    {
        var encrypted = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        var current = await LoadAsync(token);
        // Falls back to the last saved store number, then to 1 when there is no file.
        var storeNumber = store?.StoreNumber ?? current?.LastStoreNumber ?? 1;
        // Removes this store's saved login, so calling with remember false forgets it. A null
        // store leaves the list as it is.
        var savedLogins = (current?.SavedLogins ?? Array.Empty<SavedLogin>()).Where(x => store is null || !string.Equals(x.StoreKey, StoreKey(store), StringComparison.OrdinalIgnoreCase)).ToList();
        if (store is not null && remember)
        {
            savedLogins.Add(new SavedLogin(StoreKey(store), employeeNumber.Trim(), encrypted, DateTime.Now));
        }

        // When remember is false, the top-level login fields keep their previous values rather
        // than being cleared.
        var value = (current ?? new UserSettings(storeNumber)) with
        {
            LastStoreNumber = storeNumber,
            EmployeeNumber = remember ? employeeNumber.Trim() : current?.EmployeeNumber,
            EncryptedPassword = remember ? encrypted : current?.EncryptedPassword,
            SavedLogins = savedLogins.OrderByDescending(x => x.LastLoginAt).ToArray()
        };
        await SaveAsync(value, token);
    }

    public async Task<bool> LoadAutoStartLoginAsync(CancellationToken token = default)
    {
        const bool defaultAutoStart = true;
        try
        {
            var value = await LoadAsync(token);
            if (value is null)
            {
                // Only when no file exists yet is one written with auto-start on. If another save
                // creates the file first, it stores the record default of false, and that is what
                // is returned later.
                await SaveAsync(new UserSettings(1, AutoStartLogin: defaultAutoStart), token);
                return defaultAutoStart;
            }

            return value.AutoStartLogin;
        }
        catch
        {
            return defaultAutoStart;
        }
    }

    public async Task SaveAutoStartLoginAsync(bool enabled, CancellationToken token = default)
    {
        var current = await LoadAsync(token) ?? new UserSettings(1);
        await SaveAsync(current with { AutoStartLogin = enabled }, token);
    }

    /// <summary>
    /// Resolves to EvveVik\settings.json under the local application data folder.
    /// </summary>
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveVik", "settings.json");

    private sealed record UserSettings(
        int LastStoreNumber,
        string? EmployeeNumber = null,
        string? EncryptedPassword = null,
        bool AutoStartLogin = false,
        string? LastStoreKey = null,
        SavedStore[]? SavedStores = null,
        SavedLogin[]? SavedLogins = null);
    private sealed record SavedStore(int StoreNumber, string LocalAddress, string Server, string IniPath, string StoreName, DateTime LastLoginAt);
    private sealed record SavedLogin(string StoreKey, string EmployeeNumber, string EncryptedPassword, DateTime LastLoginAt);
    /// <summary>
    /// Returns null when the file is missing or holds JSON null. Parse and IO errors reach the
    /// caller.
    /// </summary>
    private async static Task<UserSettings?> LoadAsync(CancellationToken token)
    {
        if (!File.Exists(FilePath))
        {
            return null;
        }

        await using var stream = File.OpenRead(FilePath);
        return await JsonSerializer.DeserializeAsync<UserSettings>(stream, cancellationToken: token);
    }

    private async static Task SaveAsync(UserSettings value, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // File.Create truncates any existing file, so the new record replaces the old contents
        // entirely.
        await using var stream = File.Create(FilePath);
        await JsonSerializer.SerializeAsync(stream, value, cancellationToken: token);
    }
}
