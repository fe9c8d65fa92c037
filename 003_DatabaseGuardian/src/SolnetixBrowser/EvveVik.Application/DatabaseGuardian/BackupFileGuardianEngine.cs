/*
 * Keeps finished .bak and .trn backups from being deleted or overwritten by holding an open read
 * handle on each one. ScanOnce is meant to be called repeatedly. Each call lists the watched
 * directories and picks the newest few files per directory-and-extension group, plus any
 * configured fixed files. It also records each candidate's size and write time, and opens a
 * FileStream once a file has stayed unchanged for the stability period. The observation and lock
 * dictionaries persist across calls and are touched only under one lock object. Older automatic
 * locks are dropped only after a complete scan, and pausing, ReleaseAll and Dispose close every
 * held stream.
 */
using System.Collections.ObjectModel;

namespace EvveVik.Application.DatabaseGuardian;

/// <summary>
/// 只锁定已完成的 .bak/.trn 文件。
///
/// 为什么不把目录 ACL 一次性设为拒绝删除？
/// 还原作业本身可能需要写入约定目录中选定还原的文件本身。全目录拒绝删除会让
/// 合法自动还原和恢复点管理一起失败。这个引擎只临时占用已稳定、尚无进程占用的
/// 备份文件，避免误伤还原过程，又阻止普通删除和覆盖。
/// </summary>
public sealed class BackupFileGuardianEngine : IDisposable
{
    /// <summary>
    /// Compared case-insensitively, so "x.BAK" qualifies. Path.GetExtension sees only the last
    /// extension, so "x.bak.tmp" does not.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".bak",
        ".trn"
    };

    private readonly DatabaseGuardianConfiguration _configuration;
    private readonly object _gate = new();
    /// <summary>
    /// Per-path length, write time and stability start, carried between scans so the stability wait
    /// can span several ScanOnce calls. Keys are normalized full paths.
    /// </summary>
    private readonly Dictionary<string, Observation> _observations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each entry owns an open stream, and that stream is what blocks deletion. Removing an entry
    /// without disposing its stream would leave the file held with no way to release it.
    /// </summary>
    private readonly Dictionary<string, LockedFile> _lockedFiles = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    public BackupFileGuardianEngine(DatabaseGuardianConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Validation runs here, so a bad configuration fails at construction rather than during a
        // scan.
        _configuration = NormalizeAndValidate(configuration);
    }

    /// <summary>
    /// Builds a new configuration and leaves the source object unchanged. Structural problems throw
    /// InvalidOperationException, while numeric settings are clamped into range instead of being
    /// rejected.
    /// </summary>
    public static DatabaseGuardianConfiguration NormalizeAndValidate(DatabaseGuardianConfiguration source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.SchemaVersion != 1)
        {
            throw new InvalidOperationException(
                $"不支持的数据库守护配置版本：{source.SchemaVersion}");
        }

        // Blank entries are dropped. Environment variables are expanded, and paths are made
        // absolute and stripped of trailing separators before case-insensitive de-duplication.
        var watchDirectories = (source.WatchDirectories ?? [])
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .Select(NormalizeDirectory)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // A disabled configuration may legitimately list no directories.
        if (source.Enabled && watchDirectories.Length == 0)
        {
            throw new InvalidOperationException("启用数据库守护前，请至少选择一个备份目录。");
        }

        var explicitFiles = (source.ExplicitFiles ?? [])
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .Select(NormalizeFile)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Sorted shortest first, so the checks below and the stored array follow that order.
        var excludedDirectories = (source.ExcludedDirectories ?? [])
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .Select(NormalizeDirectory)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static path => path.Length)
            .ToArray();

        foreach (var excluded in excludedDirectories)
        {
            // IsPathInsideDirectory is strict, so an excluded directory equal to a watch directory
            // also fails here.
            if (!watchDirectories.Any(directory => IsPathInsideDirectory(excluded, directory)))
            {
                throw new InvalidOperationException(
                    "排除目录必须是所选守护目录的下级目录，不能等于或位于守护范围之外：" + excluded);
            }

            // Rejects cases such as watching both C:\A and C:\A\B while excluding C:\A\B, which
            // would silently cancel the second watch root.
            if (watchDirectories.Any(directory =>
                    string.Equals(directory, excluded, StringComparison.OrdinalIgnoreCase) ||
                    IsPathInsideDirectory(directory, excluded)))
            {
                throw new InvalidOperationException(
                    "排除目录不能等于或包含另一个独立守护目录：" + excluded);
            }
        }

        foreach (var file in explicitFiles)
        {
            if (!IsSupportedBackupFile(file))
            {
                throw new InvalidOperationException("只能指定 .bak 或 .trn 备份文件：" + file);
            }

            // For example, C:\Backup\db.bak passes with watch root C:\Backup, but C:\Other\db.bak
            // throws.
            if (!watchDirectories.Any(directory => IsPathInsideDirectory(file, directory)))
            {
                throw new InvalidOperationException(
                    "指定文件必须位于已选择的备份目录中：" + file);
            }

            if (IsPathExcluded(file, excludedDirectories))
            {
                throw new InvalidOperationException("固定保护文件不能位于排除目录中：" + file);
            }
        }

        var programWhitelist = NormalizeProgramWhitelist(source.ControlProgramWhitelist);
        // The toolbox hash is optional: an empty value is accepted, otherwise it must be exactly
        // 64 hex digits and is stored in upper case.
        var toolboxSha = (source.ToolboxExecutableSha256 ?? string.Empty).Trim().ToUpperInvariant();
        if (toolboxSha.Length > 0 && (toolboxSha.Length != 64 || toolboxSha.Any(character => !Uri.IsHexDigit(character))))
        {
            throw new InvalidOperationException("工具箱程序 SHA-256 身份值格式不正确。");
        }

        return new DatabaseGuardianConfiguration
        {
            SchemaVersion = 1,
            InstanceToken = source.InstanceToken?.Trim() ?? string.Empty,
            AutomaticSinceUtc = source.AutomaticSinceUtc,
            Enabled = source.Enabled,
            ToolboxExecutablePath = string.IsNullOrWhiteSpace(source.ToolboxExecutablePath)
                ? string.Empty
                : NormalizeFile(source.ToolboxExecutablePath),
            ToolboxExecutableSha256 = toolboxSha,
            ReleaseSequence = Math.Max(0L, source.ReleaseSequence),
            ReleaseAuthorizationEnvelope = source.ReleaseAuthorizationEnvelope ?? string.Empty,
            ControlDirectory = string.IsNullOrWhiteSpace(source.ControlDirectory)
                ? string.Empty
                : NormalizeDirectory(source.ControlDirectory),
            PermanentDisableAuthorizationProcessId = Math.Max(0, source.PermanentDisableAuthorizationProcessId),
            PermanentDisableAuthorizationNonce =
                source.PermanentDisableAuthorizationNonce?.Trim().ToUpperInvariant() ?? string.Empty,
            WatchDirectories = watchDirectories,
            ExplicitFiles = explicitFiles,
            ExcludedDirectories = excludedDirectories,
            ControlProgramWhitelist = programWhitelist,
            IncludeSubdirectories = source.IncludeSubdirectories,
            StableSeconds = Math.Clamp(source.StableSeconds, 10, 600),
            ScanIntervalSeconds = Math.Clamp(source.ScanIntervalSeconds, 2, 60),
            AutomaticCopiesPerType = Math.Clamp(source.AutomaticCopiesPerType, 1, 5)
        };
    }

    /// <summary>
    /// Each call advances the stability tracking and takes new locks, and the caller supplies the
    /// clock. After a paused call, observations survive, so a file whose length and write time are
    /// unchanged is locked again on the first unpaused scan without a new wait.
    /// </summary>
    public BackupFileGuardianSnapshot ScanOnce(DateTimeOffset nowUtc, bool paused)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            var errors = new List<string>();
            if (paused)
            {
                ReleaseAllLocks();
                // A paused snapshot reports a complete scan with zero unprotected files, even
                // though nothing was enumerated.
                return new BackupFileGuardianSnapshot(
                    nowUtc,
                    Paused: true,
                    ScanComplete: true,
                    Array.Empty<ProtectedBackupFile>(),
                    0,
                    Array.Empty<string>());
            }

            var candidates = EnumerateCandidates(errors);
            foreach (var candidate in candidates.Items.Values)
            {
                // Locked files are not re-read; the held handle refuses other writers and
                // deleters, so their state cannot move under the lock.
                if (_lockedFiles.ContainsKey(candidate.Path))
                {
                    continue;
                }

                ObserveCandidate(candidate, nowUtc, errors);
            }

            // 只有本轮枚举完整时，才释放被更新备份取代的自动锁定。
            if (candidates.IsComplete)
            {
                // ReleaseSupersededAutomaticLocks rechecks completeness itself, so it stays
                // correct if called from elsewhere.
                foreach (var groupKey in candidates.AutomaticByGroup.Keys)
                {
                    ReleaseSupersededAutomaticLocks(groupKey, candidates);
                }

                // 既不在本轮候选中、也未被锁定的观察记录不再需要。
                foreach (var path in _observations.Keys
                             .Where(path => !candidates.Items.ContainsKey(path) && !_lockedFiles.ContainsKey(path))
                             .ToArray())
                {
                    _observations.Remove(path);
                }
            }

            // The snapshot also lists locks taken in earlier scans, not just this one.
            return CreateSnapshot(nowUtc, paused: false, errors, candidates);
        }
    }

    /// <summary>
    /// Closes every stream but keeps observations and the engine usable. After Dispose it does
    /// nothing.
    /// </summary>
    public void ReleaseAll()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            ReleaseAllLocks();
        }
    }

    /// <summary>
    /// Idempotent. Any later ScanOnce throws ObjectDisposedException, while ReleaseAll and Dispose
    /// just return.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            ReleaseAllLocks();
            _observations.Clear();
        }
    }

    public static bool IsSupportedBackupFile(string path)
    {
        return SupportedExtensions.Contains(Path.GetExtension(path));
    }

    /// <summary>
    /// A separator is appended so that C:\Backup2\a.bak is not counted inside C:\Backup. A path
    /// equal to the directory returns false, because "C:\A" does not start with "C:\A\". A drive
    /// root keeps its own separator and gets no second one.
    /// </summary>
    public static bool IsPathInsideDirectory(string filePath, string directoryPath)
    {
        var fullFile = NormalizeFile(filePath);
        var fullDirectory = NormalizeDirectory(directoryPath);
        if (!fullDirectory.EndsWith(Path.DirectorySeparatorChar))
        {
            fullDirectory += Path.DirectorySeparatorChar;
        }

        return fullFile.StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the path equals, or lies under, any excluded directory. A null list counts as
    /// empty.
    /// </summary>
    public static bool IsPathExcluded(
        string path,
        IEnumerable<string> excludedDirectories)
    {
        var fullPath = NormalizeFile(path);
        foreach (var excluded in excludedDirectories ?? [])
        {
            var fullExcluded = NormalizeDirectory(excluded);
            if (string.Equals(fullPath, fullExcluded, StringComparison.OrdinalIgnoreCase) ||
                IsPathInsideDirectory(fullPath, fullExcluded))
            {
                return true;
            }
        }

        return false;
    }

    // 记录具体候选文件和每一组当前目标集合。
    private sealed record CandidateSelection(
        Dictionary<string, Candidate> Items,
        Dictionary<string, HashSet<string>> AutomaticByGroup,
        bool IsComplete,
        int UnresolvedCount);

    /// <summary>
    /// Collects automatic files with their timestamps from every watch root, keeps the newest per
    /// group, then merges in fixed files that pass path-chain, existence and reparse checks.
    /// </summary>
    private CandidateSelection EnumerateCandidates(List<string> errors)
    {
        var discovered = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        var scanComplete = true;

        foreach (var directory in _configuration.WatchDirectories)
        {
            if (IsPathExcluded(directory, _configuration.ExcludedDirectories))
            {
                continue;
            }

            // A missing root marks the scan incomplete, which blocks both superseded-lock release
            // and observation pruning for this round.
            if (!Directory.Exists(directory))
            {
                scanComplete = false;
                errors.Add("备份目录不存在或当前服务账号不可访问：" + directory);
                continue;
            }

            EnumerateDirectorySafely(directory, discovered, errors, ref scanComplete);
        }

        var automaticByGroup = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // C:\B\x.bak and C:\B\y.BAK share one group, while C:\B\z.trn and files in subfolders form
        // their own.
        foreach (var group in discovered.GroupBy(static item => GetAutomaticGroupKey(item.Key), StringComparer.OrdinalIgnoreCase))
        {
            // Newest timestamp first, ties broken by path descending. With 2 copies and files
            // dated 10:00, 11:00 and 12:00, only the 12:00 and 11:00 files are targets.
            var targets = group
                .OrderByDescending(static item => item.Value)
                .ThenByDescending(static item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Take(_configuration.AutomaticCopiesPerType)
                .Select(static item => item.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            automaticByGroup[group.Key] = targets;
        }

        // 自动候选逐文件建档。
        var candidatesById = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var (groupKey, automaticTargets) in automaticByGroup)
        {
            foreach (var path in automaticTargets)
            {
                // Only targets become candidates, so older files in a group are never newly
                // observed or locked.
                candidatesById[path] = new Candidate(path, groupKey, IsAutomatic: true, IsExplicit: false);
            }
        }

        var unresolvedCount = 0;

        foreach (var file in _configuration.ExplicitFiles)
        {
            if (IsPathExcluded(file, _configuration.ExcludedDirectories))
            {
                continue;
            }

            // The longest matching root is the nearest one, so the chain check stops at the most
            // specific watch directory.
            var watchRoot = _configuration.WatchDirectories
                .Where(directory => IsPathInsideDirectory(file, directory))
                .OrderByDescending(static directory => directory.Length)
                .FirstOrDefault();
            var chainReason = "文件不在任何所选守护目录中";
            // When watchRoot is null the short-circuit skips the call, so the default chainReason
            // text is what gets reported.
            if (watchRoot is null || !HasSafeDirectoryChain(file, watchRoot, out chainReason))
            {
                unresolvedCount++;
                // 任何父目录链接都可能把受保护文件改写到守护范围之外。不能解析
                // 安全根或链不安全时，本轮保持未保护并记录错误，绝不加入候选。
                scanComplete = false;
                errors.Add("固定保护文件的目录链不安全：" + file + "；" + chainReason);
                continue;
            }

            if (!File.Exists(file))
            {
                unresolvedCount++;
                scanComplete = false;
                errors.Add("固定保护的指定备份文件不存在或当前服务账号不可访问：" + file);
                continue;
            }

            // 固定文件也必须满足与自动发现文件相同的普通文件约束。否则已有观察或
            // 仍保留的排他句柄会把符号链接/重解析文件误报为受保护普通备份。
            try
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                {
                    unresolvedCount++;
                    scanComplete = false;
                    errors.Add("固定保护的指定文件不能是链接或其他重解析文件：" + file);
                    continue;
                }
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException)
            {
                unresolvedCount++;
                scanComplete = false;
                errors.Add("读取固定保护文件属性失败：" + file + "；" + exception.Message);
                continue;
            }

            // A fixed file that is also an automatic target keeps its automatic group but is
            // flagged explicit. ReleaseSupersededAutomaticLocks skips explicit locks, so it is
            // never released as superseded.
            var groupKey = GetAutomaticGroupKey(file);
            if (candidatesById.TryGetValue(file, out var existing))
            {
                candidatesById[file] = existing with { IsExplicit = true };
            }
            else
            {
                candidatesById[file] = new Candidate(file, groupKey, IsAutomatic: false, IsExplicit: true);
            }
        }

        return new CandidateSelection(candidatesById, automaticByGroup, scanComplete, unresolvedCount);
    }

    /// <summary>
    /// Walks upward from the file's parent through DirectoryInfo.Parent. It fails at the first
    /// reparse point, and the watch root itself is checked before the comparison. It succeeds on
    /// reaching the root and fails if the drive root is passed without meeting it. Listed
    /// exceptions become false with their message as the reason.
    /// </summary>
    private static bool HasSafeDirectoryChain(string filePath, string watchRoot, out string reason)
    {
        reason = string.Empty;
        try
        {
            var normalizedRoot = NormalizeDirectory(watchRoot);
            var parentPath = Path.GetDirectoryName(NormalizeFile(filePath)) ?? string.Empty;
            for (DirectoryInfo? directory = new(parentPath); directory is not null; directory = directory.Parent)
            {
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    reason = "目录是链接或重解析点：" + directory.FullName;
                    return false;
                }

                if (string.Equals(NormalizeDirectory(directory.FullName), normalizedRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            reason = "文件父目录无法回溯到所选守护目录";
            return false;
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is ArgumentException ||
            exception is NotSupportedException)
        {
            reason = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Depth-first walk with an explicit stack rather than recursion. Only the popped directory's
    /// own reparse check marks the scan incomplete. A reparse subdirectory is simply not pushed and
    /// adds no error.
    /// </summary>
    private void EnumerateDirectorySafely(
        string rootDirectory,
        Dictionary<string, DateTime> discovered,
        List<string> errors,
        ref bool scanComplete)
    {
        var pending = new Stack<string>();
        pending.Push(rootDirectory);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            // Needed for the root, whose children were never filtered by the check below.
            if (IsPathExcluded(current, _configuration.ExcludedDirectories))
            {
                continue;
            }

            try
            {
                var attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    // 重解析点可把枚举目标移到目录之外或造成循环。需要的话由用户
                    // 直接指定真实目录，而不在透明链接处继续扫描子目录。
                    scanComplete = false;
                    errors.Add("为防止越界或循环扫描，已跳过重解析目录：" + current);
                    continue;
                }

                // Only the current directory's files. Subdirectories are queued separately below.
                foreach (var file in Directory.GetFiles(current))
                {
                    if (!IsSupportedBackupFile(file))
                    {
                        continue;
                    }

                    try
                    {
                        var information = new FileInfo(file);
                        information.Refresh();
                        // 自动枚举必须与锁定路径使用同一普通文件门槛，避免链接文件
                        // 通过既有观察状态或时间排序进入稳定观察。
                        if ((information.Attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            scanComplete = false;
                            errors.Add("已跳过文件链接或其他重解析备份文件：" + file);
                            continue;
                        }

                        // Uses the later of creation and write time, so a file copied in with an
                        // old write time but a fresh creation time ranks by its arrival.
                        var modifiedUtc = information.CreationTimeUtc > information.LastWriteTimeUtc
                            ? information.CreationTimeUtc
                            : information.LastWriteTimeUtc;
                        // The default value means no cutoff. Otherwise older files are left out of
                        // automatic selection entirely, not just unlocked.
                        if (_configuration.AutomaticSinceUtc != default &&
                            modifiedUtc < _configuration.AutomaticSinceUtc.UtcDateTime)
                        {
                            continue;
                        }

                        // The normalized key is what lets a fixed file match its automatic entry
                        // in candidatesById.
                        discovered[NormalizeFile(file)] = modifiedUtc;
                    }
                    catch (Exception exception) when (
                        exception is IOException ||
                        exception is UnauthorizedAccessException)
                    {
                        scanComplete = false;
                        errors.Add("读取备份文件时间失败：" + file + "；" + exception.Message);
                    }
                }

                // With subdirectories off, only the root's own files are examined.
                if (!_configuration.IncludeSubdirectories)
                {
                    continue;
                }

                foreach (var subdirectory in Directory.GetDirectories(current))
                {
                    if (IsPathExcluded(subdirectory, _configuration.ExcludedDirectories))
                    {
                        continue;
                    }

                    try
                    {
                        var subdirectoryAttributes = File.GetAttributes(subdirectory);
                        if ((subdirectoryAttributes & FileAttributes.ReparsePoint) == 0)
                        {
                            pending.Push(subdirectory);
                        }
                    }
                    catch (Exception exception) when (
                        exception is IOException ||
                        exception is UnauthorizedAccessException)
                    {
                        scanComplete = false;
                        errors.Add("读取子目录状态失败：" + subdirectory + "；" + exception.Message);
                    }
                }
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException)
            {
                scanComplete = false;
                errors.Add("扫描备份目录失败：" + current + "；" + exception.Message);
            }
        }
    }

    /// <summary>
    /// Moves a candidate through three stages: record its state, wait out the stability span, then
    /// open and verify the lock. Missing or zero-length files return without recording anything.
    /// </summary>
    private void ObserveCandidate(
        Candidate candidate,
        DateTimeOffset nowUtc,
        List<string> errors)
    {
        var path = candidate.Path;
        FileInfo information;
        try
        {
            information = new FileInfo(path);
            information.Refresh();
            if (!information.Exists || information.Length <= 0)
            {
                return;
            }
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException)
        {
            errors.Add("读取备份文件状态失败：" + path + "；" + exception.Message);
            return;
        }

        // A first sighting or any change to length or write time starts a fresh observation.
        if (!_observations.TryGetValue(path, out var observation) ||
            observation.Length != information.Length ||
            observation.LastWriteTimeUtc != information.LastWriteTimeUtc)
        {
            var stableSpan = TimeSpan.FromSeconds(_configuration.StableSeconds);
            // With StableSeconds 30, a file last written two minutes ago gets StableSinceUtc = now
            // - 30 s and is locked in this same call. A file written 10 s ago gets now, so it
            // waits 30 s from first sighting, which is 40 s after the write.
            var stableSinceUtc = nowUtc.UtcDateTime - information.LastWriteTimeUtc >= stableSpan
                ? nowUtc - stableSpan
                : nowUtc;
            observation = new Observation(
                information.Length,
                information.LastWriteTimeUtc,
                stableSinceUtc);
            _observations[path] = observation;
        }

        if (nowUtc - observation.StableSinceUtc <
            TimeSpan.FromSeconds(_configuration.StableSeconds))
        {
            // 新文件至少要在最后一次大小或修改时间变化后经过设定稳定期。
            return;
        }

        try
        {
            // FileShare.Read still lets other processes read the backup but refuses their write
            // and delete opens. The open throws while another process holds write access, which is
            // handled below.
            var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.SequentialScan);
            // Re-reads after opening, so a change between the observation and the open does not
            // leave a still-growing file locked.
            var finalInformation = new FileInfo(path);
            finalInformation.Refresh();
            if (!finalInformation.Exists ||
                finalInformation.Length != observation.Length ||
                finalInformation.LastWriteTimeUtc != observation.LastWriteTimeUtc)
            {
                stream.Dispose();
                // Resets StableSinceUtc to now, so a changed file waits the full span again. A
                // vanished file is recorded with length 0.
                _observations[path] = new Observation(
                    finalInformation.Exists ? finalInformation.Length : 0L,
                    finalInformation.LastWriteTimeUtc,
                    nowUtc);
                return;
            }

            // The stream now belongs to _lockedFiles and is disposed only through release or
            // Dispose. nowUtc is recorded as the protection time.
            _lockedFiles[path] = new LockedFile(
                stream,
                new ProtectedBackupFile(
                    path,
                    finalInformation.Length,
                    finalInformation.LastWriteTimeUtc,
                    nowUtc),
                candidate.GroupKey,
                candidate.IsAutomatic,
                candidate.IsExplicit);
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException)
        {
            // 文件仍被其他进程占用时暂不锁定，下一轮再尝试。
            errors.Add("备份文件仍在写入或暂时无法占用：" + path + "；" + exception.Message);
        }
    }

    /// <summary>
    /// Acts only after a complete scan in which every current target of the group is already
    /// locked. Example with 2 copies: A (10:00) and B (11:00) are locked when C (12:00) appears. A
    /// stays locked until C is stable and locked, then A is released. Groups absent from this scan
    /// keep their locks.
    /// </summary>
    private void ReleaseSupersededAutomaticLocks(
        string groupKey,
        CandidateSelection candidates)
    {
        if (!candidates.IsComplete ||
            !candidates.AutomaticByGroup.TryGetValue(groupKey, out var currentTargets) ||
            currentTargets.Any(path => !_lockedFiles.ContainsKey(path)))
        {
            return;
        }

        foreach (var item in _lockedFiles
                     .Where(pair =>
                         pair.Value.IsAutomatic &&
                         !pair.Value.IsExplicit &&
                         string.Equals(
                             pair.Value.GroupKey,
                             groupKey,
                             StringComparison.OrdinalIgnoreCase) &&
                         !currentTargets.Contains(pair.Key))
                     .ToArray())
        {
            item.Value.Stream.Dispose();
            _lockedFiles.Remove(item.Key);
            _observations.Remove(item.Key);
        }
    }

    /// <summary>
    /// Locked files are listed newest first, including those locked in earlier scans. The
    /// unprotected count is this scan's candidates without a lock plus fixed files that could not
    /// be resolved.
    /// </summary>
    private BackupFileGuardianSnapshot CreateSnapshot(
        DateTimeOffset nowUtc,
        bool paused,
        IReadOnlyList<string> errors,
        CandidateSelection candidates)
    {
        var locked = _lockedFiles.Values
            .Select(static item => item.Information)
            .OrderByDescending(static item => item.LastWriteTimeUtc)
            .ToArray();
        var unprotectedKnownFiles = candidates.Items.Keys.Count(path => !_lockedFiles.ContainsKey(path)) +
            candidates.UnresolvedCount;
        return new BackupFileGuardianSnapshot(
            nowUtc,
            paused,
            candidates.IsComplete,
            new ReadOnlyCollection<ProtectedBackupFile>(locked),
            unprotectedKnownFiles,
            new ReadOnlyCollection<string>(errors.ToArray()));
    }

    /// <summary>
    /// Observations are kept, so stable files can be re-locked without another wait.
    /// </summary>
    private void ReleaseAllLocks()
    {
        foreach (var item in _lockedFiles.Values)
        {
            item.Stream.Dispose();
        }

        _lockedFiles.Clear();
    }

    /// <summary>
    /// A drive root such as "C:\" keeps its separator because trimming would turn it into "C:",
    /// which GetFullPath resolves relative to the current directory on that drive.
    /// </summary>
    private static string NormalizeDirectory(string path)
    {
        var full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim()));
        var root = Path.GetPathRoot(full);
        return string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
            ? full
            : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static string NormalizeFile(string path)
    {
        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim()));
    }

    /// <summary>
    /// Throws on more than 32 entries, a blank path, a non-.exe path or a hash that is not 64 hex
    /// digits. Repeated paths with the same hash collapse to one entry, while conflicting hashes
    /// throw. The result is sorted by path.
    /// </summary>
    private static DatabaseGuardianProgramWhitelistEntry[] NormalizeProgramWhitelist(
        DatabaseGuardianProgramWhitelistEntry[]? source)
    {
        source ??= [];
        if (source.Length > 32)
        {
            throw new InvalidOperationException(
                "程序白名单最多允许 32 项。");
        }

        var normalized = new List<DatabaseGuardianProgramWhitelistEntry>(source.Length);
        var seenPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in source)
        {
            if (entry is null || string.IsNullOrWhiteSpace(entry.ExecutablePath))
            {
                throw new InvalidOperationException("程序白名单不能包含空路径。");
            }

            var executablePath = NormalizeFile(entry.ExecutablePath);
            if (!string.Equals(
                    Path.GetExtension(executablePath),
                    ".exe",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("程序白名单只能选择 EXE：" + executablePath);
            }

            var sha256 = (entry.ExecutableSha256 ?? string.Empty).Trim().ToUpperInvariant();
            if (sha256.Length != 64 || sha256.Any(character => !Uri.IsHexDigit(character)))
            {
                throw new InvalidOperationException(
                    "程序白名单 SHA-256 格式不正确：" + executablePath);
            }

            if (seenPaths.TryGetValue(executablePath, out var existingSha256))
            {
                if (!string.Equals(existingSha256, sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "同一程序路径不能配置多个不同 SHA-256：" + executablePath);
                }

                continue;
            }

            seenPaths[executablePath] = sha256;
            normalized.Add(new DatabaseGuardianProgramWhitelistEntry
            {
                ExecutablePath = executablePath,
                ExecutableSha256 = sha256
            });
        }

        return normalized
            .OrderBy(static item => item.ExecutablePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The key is the directory plus the lower-case extension. It is also stored on candidates and
    /// locks so superseded release can match them by group.
    /// </summary>
    private static string GetAutomaticGroupKey(string path)
    {
        return Path.GetDirectoryName(path) + "|" +
               Path.GetExtension(path).ToLowerInvariant();
    }

    /// <summary>
    /// StableSinceUtc is the moment from which the unchanged length and write time count toward
    /// StableSeconds.
    /// </summary>
    private sealed record Observation(
        long Length,
        DateTime LastWriteTimeUtc,
        DateTimeOffset StableSinceUtc);

    private sealed record Candidate(
        string Path,
        string GroupKey,
        bool IsAutomatic,
        bool IsExplicit);

    /// <summary>
    /// Holds the open stream whose disposal ends protection, along with the group and flags used to
    /// decide whether it may be superseded.
    /// </summary>
    private sealed record LockedFile(
        FileStream Stream,
        ProtectedBackupFile Information,
        string GroupKey,
        bool IsAutomatic,
        bool IsExplicit);
}
