/*
 * Keeps the folder that holds the label program in two-way sync with SQL Server tables, where each
 * file is stored as a manifest row plus 512 KiB content chunks tagged with a revision number.
 * ConfigureAsync finds the folder, writes its JW.udl connection file, loads cached per-file state
 * and starts two triggers: a file watcher with a 30-second debounce and a 5-minute timer. Both
 * call SynchronizeAsync, and a non-blocking semaphore lets only one run at a time. Each run hashes
 * local files, compares them with the manifest and cached state, then calls UploadAsync or
 * DownloadAsync for each file; both update the shared state dictionary.
 */
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using EvveVik.App.ViewModels;
using EvveVik.Application.LegacySql;

namespace EvveVik.App;

internal sealed class LabelProgramSyncService : IDisposable
{
    private const string SyncDatabase = "JWToolFileSync";
    private const string ProductKey = "SOLNETIX_LABEL_PRINT";
    private const int ChunkSize = 512 * 1024;
    private static readonly TimeSpan Period = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ChangeDebounce = TimeSpan.FromSeconds(30);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Cache keyed by slash-separated relative path, holding the size, last write time, hash and
    /// server revision of each file at its last sync. It lets unchanged files skip rehashing and
    /// tells local edits apart from server edits.
    /// </summary>
    private Dictionary<string, LocalState> _state = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pending debounce delay; each file event replaces and cancels the previous one.
    /// </summary>
    private CancellationTokenSource? _changeDelay;
    private FileSystemWatcher? _watcher;
    private MainViewModel? _vm;
    private string? _root;
    private Task? _loop;
    private bool _disposed;

    public static string DefaultRoot => ExternalToolPackageService.LabelRoot;

    private static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvveVik", "标签程序同步状态.json");

    public async Task ConfigureAsync(MainViewModel vm)
    {
        _vm = vm;
        // The folder is taken from a launcher whose target file name is Print.exe, ignoring
        // surrounding quotes and case.
        var target = vm.SoftwareLaunchers.FirstOrDefault(x =>
            string.Equals(Path.GetFileName(x.TargetPath.Trim().Trim('"')), "Print.exe", StringComparison.OrdinalIgnoreCase))?.TargetPath;
        if (string.IsNullOrWhiteSpace(target))
        {
            var paths = await vm.GetSharedLabelProgramPathsAsync(_lifetime.Token);
            // Prefers the first shared path whose folder already exists, otherwise the first path
            // at all.
            target = paths.FirstOrDefault(DirectoryForTargetExists) ?? paths.FirstOrDefault();
        }
        // With no usable executable, syncing stops and _root is cleared, so later timer ticks
        // return at once.
        if (string.IsNullOrWhiteSpace(target) || !File.Exists(target.Trim().Trim('"')))
        {
            StopWatcher();
            _root = null;
            return;
        }
        var root = Path.GetDirectoryName(target.Trim().Trim('"'));
        if (string.IsNullOrWhiteSpace(root)) return;
        // The UDL file is refreshed on every call, even when the folder has not changed and the
        // method returns on the next line.
        await EnsureCurrentUdlAsync(root, vm, _lifetime.Token);
        if (string.Equals(root, _root, StringComparison.OrdinalIgnoreCase)) return;
        StopWatcher();
        _root = string.IsNullOrWhiteSpace(root) ? null : Path.GetFullPath(root);
        if (_root is null) return;
        LoadState();
        if (Directory.Exists(_root)) StartWatcher(_root);
        // The periodic loop is started only once for the service's lifetime; a later folder change
        // is picked up because the loop reads _root on each tick.
        _loop ??= Task.Run(() => PeriodicLoopAsync(_lifetime.Token));
        // Runs one sync right away instead of waiting for the first timer tick or file event.
        _ = Task.Run(() => SynchronizeAsync(_lifetime.Token));
    }

    internal static async Task EnsureCurrentUdlAsync(string root, MainViewModel vm, CancellationToken token)
    {
        Directory.CreateDirectory(root);
        // The connection string comes from the current session, so a change of server or database
        // appears in the file on the next call.
        var udl = "[oledb]\r\n; Everything after this line is an OLE DB initstring\r\n"
                  + vm.GetCurrentOleDbConnectionString() + "\r\n";
        var udlPath = Path.Combine(root, "JW.udl");
        if (File.Exists(udlPath))
        {
            try
            {
                var current = await File.ReadAllTextAsync(udlPath, token);
                // Identical content leaves the file untouched; a read failure falls through and
                // the file is rewritten.
                if (string.Equals(current, udl, StringComparison.Ordinal)) return;
            }
            catch { }
        }
        var temp = udlPath + ".default.tmp";
        // Written as UTF-16 to a temporary file, then moved over JW.udl, so the final file is
        // replaced in a single step.
        await File.WriteAllTextAsync(temp, udl, System.Text.Encoding.Unicode, token);
        File.Move(temp, udlPath, true);
    }

    private static bool DirectoryForTargetExists(string targetPath)
    {
        try
        {
            var dir = Path.GetDirectoryName(targetPath.Trim().Trim('"'));
            return Directory.Exists(dir);
        }
        catch { return false; }
    }

    private void StartWatcher(string root)
    {
        // Watches the whole tree for name, size and write changes, so edits, creations, deletions
        // and renames all lead to a sync.
        _watcher = new(root)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };
        _watcher.Changed += OnChanged; _watcher.Created += OnChanged; _watcher.Deleted += OnChanged; _watcher.Renamed += OnChanged;
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        // Sync temporaries, "~$" lock files and anything under a temp or cache folder do not start
        // a sync.
        if (IsTransient(((FileSystemWatcher)sender).Path, e.FullPath)) return;
        var next = new CancellationTokenSource();
        // Debounce: each event cancels the pending delay. Events at 0 s, 10 s and 25 s lead to one
        // sync at about 55 s.
        var old = Interlocked.Exchange(ref _changeDelay, next);
        old?.Cancel(); old?.Dispose();
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(ChangeDebounce, next.Token); await SynchronizeAsync(next.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { WriteLog("文件变化同步失败", ex); }
        });
    }

    private async Task PeriodicLoopAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(Period);
        // A failed sync is logged and the loop goes on; cancellation ends it.
        while (await timer.WaitForNextTickAsync(token))
        {
            try { await SynchronizeAsync(token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception ex) { WriteLog("定时同步失败", ex); }
        }
    }

    private async Task SynchronizeAsync(CancellationToken token)
    {
        var vm = _vm; var root = _root;
        // WaitAsync(0) skips the run when another sync holds the gate instead of queueing it, and
        // a signed-out session skips it too.
        if (vm is null || root is null || !vm.IsLoggedIn || !await _gate.WaitAsync(0, token)) return;
        try
        {
            await using var cn = await vm.OpenCurrentConnectionAsync(token);
            await EnsureStoreAsync(cn, token);
            var remote = await ReadRemoteManifestAsync(cn, token);
            // A missing folder is rebuilt from every manifest row not marked deleted, with no
            // comparison step.
            if (!Directory.Exists(root))
            {
                Directory.CreateDirectory(root);
                foreach (var file in remote.Values.Where(x => !x.Deleted)) await DownloadAsync(cn, root, file, token);
                SaveState(); StartWatcher(root); return;
            }
            var localPaths = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Where(x => !IsTransient(root, x)).ToArray();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in localPaths)
            {
                token.ThrowIfCancellationRequested();
                var relative = NormalizeRelative(root, file);
                // Paths longer than the nvarchar(380) key column are left out of sync.
                if (relative.Length > 380) continue;
                seen.Add(relative);
                var info = new FileInfo(file);
                _state.TryGetValue(relative, out var previous);
                remote.TryGetValue(relative, out var server);
                // The cached hash is reused only when both size and last write time match the
                // cached state; otherwise the file is hashed again.
                string hash = previous is not null
                              && previous.Size == info.Length
                              && previous.ModifiedUtc == info.LastWriteTimeUtc
                    ? previous.Sha256
                    : await HashFileAsync(file, token);
                // A file the server lacks, or has marked deleted, is uploaded, which brings a
                // deleted row back to life.
                if (server is null || server.Deleted)
                {
                    await UploadAsync(cn, file, relative, hash, info, token);
                    // Reloads the manifest so it includes the row the upload just wrote.
                    remote = await ReadRemoteManifestAsync(cn, token);
                    continue;
                }
                // Same content on both sides: only the cache is updated, recording the server
                // revision.
                if (string.Equals(server.Sha256, hash, StringComparison.OrdinalIgnoreCase))
                {
                    _state[relative] = new LocalState(info.Length, info.LastWriteTimeUtc, hash, server.Revision);
                    continue;
                }
                // Local file unchanged since the last sync but server content differs: the server
                // changed it, so download. With no cache entry, or a server revision newer than
                // the cached one, the server also wins. Otherwise only the local side moved and it
                // is uploaded, e.g. cached revision 3, server revision 3 and a new local hash
                // produce revision 4.
                if (previous is not null && string.Equals(previous.Sha256, hash, StringComparison.OrdinalIgnoreCase))
                    await DownloadAsync(cn, root, server, token);
                else if (previous is null || server.Revision > previous.ServerRevision)
                    await DownloadAsync(cn, root, server, token);
                else
                    await UploadAsync(cn, file, relative, hash, info, token);
            }
            // Server files missing here are downloaded only if the cache has no entry for them. A
            // file deleted here after a sync keeps its entry, so it stays absent and the deletion
            // is not sent to the server.
            foreach (var file in remote.Values.Where(x => !x.Deleted && !seen.Contains(x.RelativePath)))
                if (!_state.ContainsKey(file.RelativePath)) await DownloadAsync(cn, root, file, token);
            SaveState();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Creates the database and both tables only if they do not exist, so it can run before every
    /// sync.
    /// </summary>
    private static async Task EnsureStoreAsync(SqlConnection cn, CancellationToken token)
    {
        await using (var createDb = new SqlCommand(
                         "IF DB_ID(N'JWToolFileSync') IS NULL CREATE DATABASE JWToolFileSync", cn)
        { CommandTimeout = 60 })
            await createDb.ExecuteNonQueryAsync(token);

        await using var cmd = new SqlCommand(
        "IF OBJECT_ID(N'JWToolFileSync.dbo.FileManifest',N'U') IS NULL CREATE TABLE JWToolFileSync.dbo.FileManifest(ProductKey varchar(64) NOT NULL,RelativePath nvarchar(380) NOT NULL,FileSize bigint NOT NULL,Sha256 char(64) NOT NULL,ModifiedUtc datetime NOT NULL,Revision int NOT NULL,Deleted bit NOT NULL DEFAULT 0,UpdatedAt datetime NOT NULL DEFAULT GETDATE(),UpdatedBy nvarchar(80) NOT NULL DEFAULT N'',CONSTRAINT PK_JWToolFileManifest PRIMARY KEY(ProductKey,RelativePath));IF OBJECT_ID(N'JWToolFileSync.dbo.FileChunk',N'U') IS NULL CREATE TABLE JWToolFileSync.dbo.FileChunk(ProductKey varchar(64) NOT NULL,RelativePath nvarchar(380) NOT NULL,Revision int NOT NULL,ChunkNo int NOT NULL,Content image NOT NULL,CONSTRAINT PK_JWToolFileChunk PRIMARY KEY(ProductKey,RelativePath,Revision,ChunkNo))", cn) { CommandTimeout = 60 };
        await cmd.ExecuteNonQueryAsync(token);
    }

    private static async Task<Dictionary<string, RemoteFile>> ReadRemoteManifestAsync(SqlConnection cn, CancellationToken token)
    {
        Dictionary<string, RemoteFile> result = new(StringComparer.OrdinalIgnoreCase);
        await using var cmd = new SqlCommand("SELECT RelativePath,FileSize,Sha256,ModifiedUtc,Revision,Deleted FROM JWToolFileSync.dbo.FileManifest WHERE ProductKey=@product", cn);
        cmd.Parameters.AddWithValue("@product", ProductKey);
        await using var r = await cmd.ExecuteReaderAsync(token);
        while (await r.ReadAsync(token))
        {
            // Text trims values, so padding from char and nvarchar columns does not affect hash or
            // path comparisons.
            var f = new RemoteFile(Text(r, 0), Convert.ToInt64(r.GetValue(1)), Text(r, 2),
                Convert.ToDateTime(r.GetValue(3)), Convert.ToInt32(r.GetValue(4)),
                Convert.ToBoolean(r.GetValue(5)));
            result[f.RelativePath] = f;
        }
        return result;
    }

    private async Task UploadAsync(SqlConnection cn, string file, string relative, string hash,
        FileInfo info, CancellationToken token)
    {
        await using var tx = await cn.BeginTransactionAsync(token);
        try
        {
            // The new revision is one more than the stored one, or 1 for a new path.
            int revision = 1;
            await using (var get = new SqlCommand("SELECT Revision FROM JWToolFileSync.dbo.FileManifest WHERE ProductKey=@product AND RelativePath=@path", cn, tx))
            {
                get.Parameters.AddWithValue("@product", ProductKey); get.Parameters.AddWithValue("@path", relative);
                var v = await get.ExecuteScalarAsync(token); if (v is not null and not DBNull) revision = Convert.ToInt32(v) + 1;
            }
            // Removes chunks of every older revision inside the same transaction, so after commit
            // only the new revision's chunks remain.
            await using (var clear = new SqlCommand("DELETE FROM JWToolFileSync.dbo.FileChunk WHERE ProductKey=@product AND RelativePath=@path", cn, tx))
            { clear.Parameters.AddWithValue("@product", ProductKey); clear.Parameters.AddWithValue("@path", relative); await clear.ExecuteNonQueryAsync(token); }
            await using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, ChunkSize, true))
            {
                var buffer = new byte[ChunkSize]; int chunk = 0;
                while (true)
                {
                    // For a 1,200,000-byte file the reads are 524,288, 524,288 and 151,424 bytes,
                    // stored as chunks 0, 1 and 2.
                    int n = await stream.ReadAsync(buffer.AsMemory(), token); if (n == 0) break;
                    // A short final read is cut to n bytes so stale bytes left in the buffer from
                    // the previous chunk are not stored.
                    var part = n == buffer.Length ? buffer : buffer[..n];
                    await using var insert = new SqlCommand("INSERT JWToolFileSync.dbo.FileChunk(ProductKey,RelativePath,Revision,ChunkNo,Content) VALUES(@product,@path,@revision,@chunk,@content)", cn, tx);
                    insert.Parameters.AddWithValue("@product", ProductKey); insert.Parameters.AddWithValue("@path", relative);
                    insert.Parameters.AddWithValue("@revision", revision); insert.Parameters.AddWithValue("@chunk", chunk++); insert.Parameters.AddWithValue("@content", part);
                    await insert.ExecuteNonQueryAsync(token);
                }
                // Upsert: updates the existing row, which also clears Deleted, or inserts a new
                // one, stamping the machine name.
                await using (var manifest = new SqlCommand("IF EXISTS(SELECT 1 FROM JWToolFileSync.dbo.FileManifest WHERE ProductKey=@product AND RelativePath=@path) UPDATE JWToolFileSync.dbo.FileManifest SET FileSize=@size,Sha256=@hash,ModifiedUtc=@modified,Revision=@revision,Deleted=0,UpdatedAt=GETDATE(),UpdatedBy=@by WHERE ProductKey=@product AND RelativePath=@path ELSE INSERT JWToolFileSync.dbo.FileManifest(ProductKey,RelativePath,FileSize,Sha256,ModifiedUtc,Revision,Deleted,UpdatedAt,UpdatedBy) VALUES(@product,@path,@size,@hash,@modified,@revision,0,GETDATE(),@by)", cn, tx))
                {
                    manifest.Parameters.AddWithValue("@product", ProductKey); manifest.Parameters.AddWithValue("@path", relative);
                    manifest.Parameters.AddWithValue("@size", info.Length); manifest.Parameters.AddWithValue("@hash", hash);
                    manifest.Parameters.AddWithValue("@modified", info.LastWriteTimeUtc); manifest.Parameters.AddWithValue("@revision", revision);
                    manifest.Parameters.AddWithValue("@by", Environment.MachineName); await manifest.ExecuteNonQueryAsync(token);
                    await tx.CommitAsync(token);
                    // The cache is updated only after commit, so a rollback leaves the previous
                    // state in place.
                    _state[relative] = new LocalState(info.Length, info.LastWriteTimeUtc, hash, revision);
                }
            }
        }
        catch { await tx.RollbackAsync(token); throw; }
    }

    private async Task DownloadAsync(SqlConnection cn, string root, RemoteFile remote, CancellationToken token)
    {
        var fullRoot = Path.GetFullPath(root);
        var target = Path.GetFullPath(Path.Combine(fullRoot, remote.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
        // A manifest path that resolves outside the root, for example "../x" or the root itself,
        // is skipped without an error.
        if (!IsInsideRoot(fullRoot, target)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The temporary name ends in ".jwsync.tmp", which IsTransient excludes from both scanning
        // and watcher events.
        var temp = target + ".jwsync.tmp";
        try
        {
            await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, ChunkSize, true))
            {
                await using var cmd = new SqlCommand("SELECT Content FROM JWToolFileSync.dbo.FileChunk WHERE ProductKey=@product AND RelativePath=@path AND Revision=@revision ORDER BY ChunkNo", cn);
                cmd.Parameters.AddWithValue("@product", ProductKey); cmd.Parameters.AddWithValue("@path", remote.RelativePath); cmd.Parameters.AddWithValue("@revision", remote.Revision);
                await using var r = await cmd.ExecuteReaderAsync(token);
                while (await r.ReadAsync(token)) { var bytes = (byte[])r.GetValue(0); await output.WriteAsync(bytes, token); }
            }
            // The assembled content must hash to the manifest value before the real file is
            // replaced.
            if (!string.Equals(await HashFileAsync(temp, token), remote.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("标签程序文件校验失败：" + remote.RelativePath);
            // Setting the write time to the server value makes the next scan see matching size and
            // time and reuse the cached hash.
            File.Move(temp, target, true); File.SetLastWriteTimeUtc(target, remote.ModifiedUtc);
            _state[remote.RelativePath] = new LocalState(remote.Size, remote.ModifiedUtc, remote.Sha256, remote.Revision);
        }
        catch { try { if (File.Exists(temp)) File.Delete(temp); } catch { } throw; }
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 128*1024, true);
        var hash = await SHA256.HashDataAsync(stream, token);
        // Uppercase hex; comparisons elsewhere ignore case.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Slashes are forward so keys match the manifest no matter how the path was built.
    /// </summary>
    internal static string NormalizeRelative(string root, string file) => Path.GetRelativePath(root, file).Replace('\\', '/');

    internal static bool IsInsideRoot(string fullRoot, string fullPath)
    {
        var rel = Path.GetRelativePath(fullRoot, fullPath);
        // "." means the path is the root itself, and a rooted result means a different drive; both
        // count as outside.
        if (rel == "." || Path.IsPathRooted(rel)) return false;
        return !(rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar) || rel.StartsWith(".." + Path.AltDirectorySeparatorChar));
    }
    private static string Text(System.Data.Common.DbDataReader r, int i) => Convert.ToString(r.GetValue(i))?.Trim() ?? string.Empty;

    internal static bool IsTransient(string root, string path)
    {
        var name = Path.GetFileName(path);
        if (name.EndsWith(".jwsync.tmp", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("~$", StringComparison.OrdinalIgnoreCase)) return true;
        // Each path segment is checked, so "data/Cache/x.bin" counts as transient.
        return Path.GetRelativePath(root, path).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(x => x.Equals("temp", StringComparison.OrdinalIgnoreCase)
                   || x.Equals("cache", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A missing, unreadable or invalid state file yields an empty cache, so every file is hashed
    /// again and compared with the server on the next run.
    /// </summary>
    private void LoadState()
    {
        try
        {
            _state = File.Exists(StatePath)
                ? new(JsonSerializer.Deserialize<Dictionary<string, LocalState>>(File.ReadAllText(StatePath))
                  ?? [], StringComparer.OrdinalIgnoreCase)
                : new(StringComparer.OrdinalIgnoreCase);
        }
        catch { _state = new(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Save failures are ignored; the cache is rebuilt by rehashing on later runs.
    /// </summary>
    private void SaveState()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(_state));
        }
        catch { }
    }

    private static void WriteLog(string stage, Exception ex)
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveVik", "标签程序同步日志.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {stage}: {ex.Message}{Environment.NewLine}");
        }
        catch { }
    }

    private void StopWatcher() { _watcher?.Dispose(); _watcher = null; }

    public void Dispose()
    {
        if (_disposed) return; _disposed = true;
        // Cancelling the lifetime token ends the periodic loop and any sync in progress. The
        // pending debounce is cancelled before it is disposed.
        _lifetime.Cancel(); _changeDelay?.Cancel(); StopWatcher(); _changeDelay?.Dispose(); _lifetime.Dispose(); _gate.Dispose();
    }

    /// <summary>
    /// ServerRevision is the manifest revision this machine last matched, used to tell whether the
    /// server moved on since.
    /// </summary>
    private sealed record LocalState(long Size, DateTime ModifiedUtc, string Sha256, int ServerRevision);
    private sealed record RemoteFile(string RelativePath, long Size, string Sha256, DateTime ModifiedUtc, int Revision, bool Deleted);
}
