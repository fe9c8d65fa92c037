/*
 * Keeps a recovery setup for a guardian Windows service consistent on disk and in the Service
 * Control Manager. It builds paths for recovery-host and recovery-generation directories under
 * fixed runtime roots, creates and ACL-locks those directories, and prunes generations that the
 * pointer does not retain. Pointer and recovery documents are written and read only together with
 * an envelope made from the machine key; that key is read fresh for each operation and zeroed in a
 * finally block. The recovery service is created or reconfigured through sc commands, with its
 * DACL locked before its command line is rewritten. Its configuration and failure actions are then
 * re-read through SCM queries and must match the exact values that were written.
 */
using System.Security.Principal;
using System.ComponentModel;

using System.IO.Compression;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace EvveVik.App;

internal static partial class DatabaseGuardianManager
{
    /// <summary>
    /// Returns null when the recovery service is not registered. If the service exists, it either
    /// returns the full executable path from its ImagePath or throws. A registered service whose
    /// SCM handle cannot be opened, or whose command does not parse, or whose command carries
    /// anything but the single recovery argument, raises an exception rather than yielding a path.
    /// </summary>
    private static string? TryGetConfiguredRecoveryHostExecutablePath()
    {
        if (TryQueryNamedService("LanletoSolnetixDatabaseGuardianRecovery") is null)
        {
            return null;
        }

        // Only connect rights are requested on the SCM, and ServiceQueryConfig on the service;
        // reading the configuration needs nothing more. The nested try/finally blocks close the
        // service handle before the SCM handle, even when parsing throws.
        var scm = OpenSCManager(null, null, ScManagerConnect);
        if (scm == IntPtr.Zero)
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "无法打开 SCM 以读取恢复宿主 ImagePath。");
        }

        try
        {
            var service = OpenService(
                scm,
                "LanletoSolnetixDatabaseGuardianRecovery",
                ServiceQueryConfig);
            if (service == IntPtr.Zero)
            {
                throw new Win32Exception(
                    Marshal.GetLastWin32Error(),
                    "无法打开恢复服务以读取 ImagePath。");
            }

            try
            {
                var configuration = QueryRecoveryServiceConfiguration(service);
                // The argument comparison ignores case but is otherwise exact. An ImagePath such
                // as "...\guardian-recovery.exe" --database-guardian-recovery-service --extra is
                // rejected, because the arguments string then differs from the expected literal.
                if (!TryParseServiceBinaryCommand(
                        configuration.BinaryPathName,
                        out var executablePath,
                        out var arguments) ||
                    !string.Equals(
                        arguments,
                        "--database-guardian-recovery-service",
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("恢复服务 ImagePath 参数不是固定恢复入口。");
                }

                // GetFullPath normalises relative segments, so callers compare the same form that
                // VerifyNamedGuardianServiceConfigurationAndFailurePolicy later compares.
                return Path.GetFullPath(executablePath);
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }

    /// <summary>
    /// The order matters. The entry is first checked to be a directory or absent, so an existing
    /// file at that path stops the process. Only then is the directory created, its whole parent
    /// chain checked for reparse points, and the locked ACL applied. Applying the ACL before the
    /// reparse check could set permissions on a redirected target.
    /// </summary>
    private static void EnsureRecoveryHostsDirectoryForSystem()
    {
        EnsureRegularFileSystemEntryOrMissing(
            DatabaseGuardianRuntimePaths.RecoveryHostsDirectory,
            expectDirectory: true);
        Directory.CreateDirectory(DatabaseGuardianRuntimePaths.RecoveryHostsDirectory);
        VerifyDirectoryChainContainsNoReparsePoints(
            DatabaseGuardianRuntimePaths.RecoveryHostsDirectory,
            allowMissingLeaf: true);
        ApplyLockedRuntimeDirectoryAcl(DatabaseGuardianRuntimePaths.RecoveryHostsDirectory);
    }

    /// <summary>
    /// The id is validated before Path.Combine, so only ids accepted by the generation policy can
    /// become a child path of the hosts root. Any other input throws InvalidDataException instead
    /// of producing a path.
    /// </summary>
    private static string GetRecoveryHostGenerationDirectory(string generationId)
    {
        if (!EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryGenerationPolicy
                .IsValidGenerationId(generationId))
        {
            throw new InvalidDataException("恢复宿主代标识必须是 32 位十六进制值。");
        }

        return Path.Combine(
            DatabaseGuardianRuntimePaths.RecoveryHostsDirectory,
            generationId);
    }

    private static string GetRecoveryHostExecutablePath(string directory) =>
        Path.Combine(directory, "guardian-recovery.exe");

    private static string GetRecoveryHostAuthorizationPath(string directory) =>
        Path.Combine(directory, "guardian-recovery.release-auth.json");

    private static string GetRecoveryHostManifestPath(string directory) =>
        Path.Combine(directory, "host.json");

    private static string GetRecoveryHostManifestAuthenticationPath(string directory) =>
        Path.Combine(directory, "host.auth.json");

    /// <summary>
    /// Best-effort removal of one host generation directory. The path is deleted only when its name
    /// is a valid generation id, or a ".stage-" prefix followed by a valid id when allowStaging is
    /// true. It must also sit directly under the hosts root and currently exist. Any exception is
    /// swallowed, so a failed cleanup leaves the directory in place.
    /// </summary>
    private static void TryDeleteRecoveryHostGenerationDirectory(string path, bool allowStaging)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            // The trailing separator is trimmed so the root compares equal to GetDirectoryName's
            // output. For example, root "C:\R\hosts\" becomes "C:\R\hosts", which matches the
            // parent of "C:\R\hosts\<id>". A nested "C:\R\hosts\x\<id>" has a different parent and
            // is skipped.
            var root = Path.GetFullPath(
                    DatabaseGuardianRuntimePaths.RecoveryHostsDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var name = Path.GetFileName(fullPath);
            // name[7..] drops the seven characters of ".stage-", so ".stage-<id>" is tested as
            // "<id>". Without allowStaging, staging names never qualify.
            var validDelete =
                EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryGenerationPolicy
                    .IsValidGenerationId(name) ||
                (allowStaging &&
                 name.StartsWith(".stage-", StringComparison.OrdinalIgnoreCase) &&
                 EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryGenerationPolicy
                     .IsValidGenerationId(name[7..]));
            if (!validDelete ||
                !string.Equals(
                    Path.GetDirectoryName(fullPath)?
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    root,
                    StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(fullPath))
            {
                return;
            }

            // The reparse-point check runs just before the recursive delete, so a link placed in
            // the chain makes the call throw. The catch then skips the delete instead of following
            // the link.
            VerifyDirectoryChainContainsNoReparsePoints(
                fullPath,
                allowMissingLeaf: true);
            Directory.Delete(fullPath, recursive: true);
        }
        catch
        {
            // 清理失败时保留现场。
        }
    }

    /// <summary>
    /// Combines the verified host's hash, sequence and envelope with the fields of the generation
    /// manifest into one state record. The first argument is a fixed literal passed unchanged.
    /// </summary>
    private static DatabaseGuardianRecoveryState
        BuildRecoveryState(
            VerifiedRecoveryHost host,
            VerifiedRecoveryGeneration generation) => new(
            2,
            generation.Manifest.GenerationId,
            generation.Manifest.CreatedAtUtc,
            host.Hash,
            host.Sequence,
            host.Envelope,
            generation.Manifest.ExecutableSha256,
            generation.Manifest.ConfigurationSha256,
            generation.Manifest.ConfigurationAuthenticationSha256,
            generation.Manifest.ReleaseSequence,
            generation.Manifest.ReleaseAuthorizationEnvelope);

    /// <summary>
    /// Reads the pointer bytes before loading the machine key, which keeps the key in memory only
    /// for the verification step. The pointer is returned only after VerifyPointerDocument succeeds
    /// with that key.
    /// </summary>
    private static EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryPointer
        ReadRecoveryGenerationPointer()
    {
        var document = File.ReadAllBytes(
            DatabaseGuardianRuntimePaths.RecoveryGenerationPointerPath);
        var machineKey = ReadAndVerifyMachineKeyForSystem();
        try
        {
            return EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryGenerationPolicy
                .VerifyPointerDocument(document, machineKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(machineKey);
        }
    }

    /// <summary>
    /// Checks a pointer document already held in memory against the machine key without touching
    /// the pointer file. The key buffer is zeroed whether or not verification throws.
    /// </summary>
    private static void VerifyRecoveryGenerationPointerDocument(byte[] document)
    {
        var machineKey = ReadAndVerifyMachineKeyForSystem();
        try
        {
            EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryGenerationPolicy
                .VerifyPointerDocument(document, machineKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(machineKey);
        }
    }

    /// <summary>
    /// Signs the pointer with the machine key and writes it atomically. It then re-reads the file
    /// from disk and verifies it with the same key, so bytes on disk that do not verify make this
    /// method throw. Callers therefore never return believing a bad pointer was stored.
    /// </summary>
    private static void WriteRecoveryGenerationPointer(
        EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryPointer pointer)
    {
        var machineKey = ReadAndVerifyMachineKeyForSystem();
        try
        {
            var document = EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryGenerationPolicy
                .CreatePointerDocument(pointer, machineKey);
            WriteAtomicSystemFile(
                DatabaseGuardianRuntimePaths.RecoveryGenerationPointerPath,
                document,
                replaceExisting: false);
            EvveVik.Application
                .DatabaseGuardian.DatabaseGuardianRecoveryGenerationPolicy
                .VerifyPointerDocument(
                    File.ReadAllBytes(
                        DatabaseGuardianRuntimePaths.RecoveryGenerationPointerPath),
                    machineKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(machineKey);
        }
    }

    /// <summary>
    /// Applies the same create-then-verify-then-lock sequence as the hosts directory, here for the
    /// generations root. The pre-check rejects a non-directory entry at that path before
    /// CreateDirectory runs.
    /// </summary>
    private static void EnsureRecoveryGenerationsDirectoryForSystem()
    {
        EnsureRegularFileSystemEntryOrMissing(
            DatabaseGuardianRuntimePaths.RecoveryGenerationsDirectory,
            expectDirectory: true);
        Directory.CreateDirectory(
            DatabaseGuardianRuntimePaths.RecoveryGenerationsDirectory);
        VerifyDirectoryChainContainsNoReparsePoints(
            DatabaseGuardianRuntimePaths.RecoveryGenerationsDirectory,
            allowMissingLeaf: true);
        ApplyLockedRuntimeDirectoryAcl(
            DatabaseGuardianRuntimePaths.RecoveryGenerationsDirectory);
    }

    /// <summary>
    /// The retained set is computed from the pointer first. A missing generations root means there
    /// is nothing to prune.
    /// </summary>
    private static void CleanupUnretainedRecoveryGenerations(
        EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryPointer pointer)
    {
        var retained =
            EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryGenerationPolicy
                .GetRetainedGenerationIds(pointer);
        if (!Directory.Exists(DatabaseGuardianRuntimePaths.RecoveryGenerationsDirectory))
        {
            return;
        }

        // Only top-level entries are visited, and each one falls into one of three cases. Retained
        // names are kept. Valid generation ids are deleted without staging allowed. ".stage-<valid
        // id>" names are deleted with staging allowed. Any other name, such as a stray file-like
        // folder "tmp", is left untouched.
        foreach (var path in Directory.EnumerateDirectories(
                     DatabaseGuardianRuntimePaths.RecoveryGenerationsDirectory,
                     "*",
                     SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(path);
            if (retained.Contains(name))
            {
                continue;
            }

            if (EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryGenerationPolicy
                .IsValidGenerationId(name))
            {
                TryDeleteRecoveryGenerationDirectory(path, allowStaging: false);
                continue;
            }

            if (name.StartsWith(".stage-", StringComparison.OrdinalIgnoreCase) &&
                EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryGenerationPolicy
                    .IsValidGenerationId(name[7..]))
            {
                TryDeleteRecoveryGenerationDirectory(path, allowStaging: true);
            }
        }
    }

    /// <summary>
    /// Deletes one generation directory using the same rules as the host variant, checked against
    /// the generations root instead of the hosts root. A name check, a direct-parent check and an
    /// existence check must all pass before the reparse verification and recursive delete. Failures
    /// are swallowed so that pruning cannot stop a caller that is evaluating recovery state.
    /// </summary>
    private static void TryDeleteRecoveryGenerationDirectory(
        string path,
        bool allowStaging)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            var root = Path.GetFullPath(
                    DatabaseGuardianRuntimePaths.RecoveryGenerationsDirectory)
                .TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
            var name = Path.GetFileName(fullPath);
            var validDelete =
                EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryGenerationPolicy
                    .IsValidGenerationId(name) ||
                (allowStaging &&
                 name.StartsWith(".stage-", StringComparison.OrdinalIgnoreCase) &&
                 EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryGenerationPolicy
                     .IsValidGenerationId(name[7..]));
            if (!validDelete ||
                !string.Equals(
                    Path.GetDirectoryName(fullPath)?.TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar),
                    root,
                    StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(fullPath))
            {
                return;
            }

            VerifyDirectoryChainContainsNoReparsePoints(
                fullPath,
                allowMissingLeaf: true);
            Directory.Delete(fullPath, recursive: true);
        }
        catch
        {
            // 清理失败时保留现场，不影响当前可恢复状态判断。
        }
    }

    /// <summary>
    /// Validates the id before combining it with the generations root. An id the policy rejects
    /// throws instead of yielding a path.
    /// </summary>
    private static string GetRecoveryGenerationDirectory(string generationId)
    {
        if (!EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryGenerationPolicy
                .IsValidGenerationId(generationId))
        {
            throw new InvalidDataException("恢复代标识必须是 32 位十六进制值。");
        }

        return Path.Combine(
            DatabaseGuardianRuntimePaths.RecoveryGenerationsDirectory,
            generationId);
    }

    /// <summary>
    /// The fixed file names below make up one generation directory: executable, configuration,
    /// configuration authentication, release authorization, manifest and manifest authentication.
    /// </summary>
    private static string GetGenerationExecutablePath(string directory) =>
        Path.Combine(directory, "guardian.exe");

    private static string GetGenerationConfigurationPath(string directory) =>
        Path.Combine(directory, "config.json");

    private static string GetGenerationConfigurationAuthenticationPath(string directory) =>
        Path.Combine(directory, "config.auth.json");

    private static string GetGenerationReleaseAuthorizationPath(string directory) =>
        Path.Combine(directory, "guardian.release-auth.json");

    private static string GetGenerationManifestPath(string directory) =>
        Path.Combine(directory, "generation.json");

    private static string GetGenerationManifestAuthenticationPath(string directory) =>
        Path.Combine(directory, "generation.auth.json");

    /// <summary>
    /// Reads a UTF-8 text file only if it exists, is between 1 and maximumBytes bytes long, and is
    /// not a reparse point. For example, with maximumBytes 4096, an empty file or a 5000-byte file
    /// both throw InvalidDataException. Size is checked from FileInfo before reading, so oversized
    /// content is never loaded.
    /// </summary>
    private static string ReadBoundTextFile(string path, int maximumBytes)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length <= 0 || info.Length > maximumBytes ||
            (info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException(
                "固定恢复授权文件缺失或大小不正确：" + Path.GetFileName(path));
        }

        return File.ReadAllText(path, Encoding.UTF8);
    }

    /// <summary>
    /// Reports whether the installed executable, configuration and configuration authentication
    /// file all exist and hash to the state's known-good SHA-256 values, compared as hex ignoring
    /// case. It then requires the installed configuration to load and verify. Any exception along
    /// the way produces false instead of propagating.
    /// </summary>
    private static bool MainArtifactsMatchRecoveryState(
        DatabaseGuardianRecoveryState state)
    {
        try
        {
            if (!File.Exists(DatabaseGuardianRuntimePaths.ServiceExecutablePath) ||
                !File.Exists(DatabaseGuardianRuntimePaths.ConfigurationPath) ||
                !File.Exists(
                    DatabaseGuardianRuntimePaths.ConfigurationAuthenticationPath) ||
                !string.Equals(
                    ComputeSha256(DatabaseGuardianRuntimePaths.ServiceExecutablePath),
                    state.KnownGoodExecutableSha256,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    ComputeSha256(DatabaseGuardianRuntimePaths.ConfigurationPath),
                    state.KnownGoodConfigurationSha256,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    ComputeSha256(DatabaseGuardianRuntimePaths.ConfigurationAuthenticationPath),
                    state.KnownGoodConfigurationAuthenticationSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The return value is discarded. This call only has to complete without throwing for
            // the artifacts to count as matching.
            LoadVerifiedInstalledConfigurationForSystem();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts the main service as healthy only if one of up to five attempts passes every check.
    /// On retries the service is re-queried after 200 ms and must still be Running with the same
    /// process id. A restart between attempts therefore returns false at once instead of retrying.
    /// </summary>
    private static bool IsMainServiceHeartbeatHealthy(
        ServiceSnapshot service)
    {
        Exception? lastFailure = null;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (attempt > 0)
                {
                    Thread.Sleep(200);
                    var refreshed = TryQueryNamedService(
                        "LanletoSolnetixDatabaseGuardian");
                    if (refreshed is null ||
                        refreshed.State != ServiceState.Running ||
                        refreshed.ProcessId <= 0 ||
                        refreshed.ProcessId != service.ProcessId)
                    {
                        return false;
                    }
                    service = refreshed;
                }

                // A zero or negative process id means there is no live process to attribute the
                // heartbeat to, so the service is treated as unhealthy.
                if (service.State != ServiceState.Running || service.ProcessId <= 0)
                {
                    return false;
                }

                // The root directory and status file ACLs are verified before the status is
                // trusted. A status file readable by others fails here with an exception that the
                // catch below treats as a retryable failure.
                VerifyLockedRuntimeDirectoryAcl(
                    DatabaseGuardianRuntimePaths.RootDirectory);
                VerifyLockedRuntimeFileAcl(
                    DatabaseGuardianRuntimePaths.StatusPath,
                    expectEveryoneReadable: false);
                var configuration =
                    LoadVerifiedInstalledConfigurationForSystem();
                DatabaseGuardianStatus? status;
                // The status file is opened with ReadWrite and Delete sharing so that the running
                // service can keep writing or replacing it during the read.
                using (var stream = new FileStream(
                    DatabaseGuardianRuntimePaths.StatusPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    status =
                        JsonSerializer.Deserialize<DatabaseGuardianStatus>(
                            stream,
                            JsonOptions);
                }
                if (status is null)
                {
                    throw new HeartbeatNotReadyException("服务状态为空");
                }

                var version = FileVersionInfo.GetVersionInfo(
                                  DatabaseGuardianRuntimePaths
                                      .ServiceExecutablePath).FileVersion ??
                              string.Empty;
                // The stale threshold is three scan intervals plus three seconds, with a floor of
                // 12 seconds. An interval of 5 gives 18 s, while an interval of 2 gives 9 s, which
                // is raised to 12 s. ValidateHeartbeat receives the cutoff time now minus that
                // span.
                var staleAfter = TimeSpan.FromSeconds(
                    Math.Max(12, configuration.ScanIntervalSeconds * 3 + 3));
                ValidateHeartbeat(
                    configuration,
                    version,
                    DateTimeOffset.UtcNow - staleAfter,
                    service,
                    status,
                    requireSecurityHardened: true,
                    allowAuthenticatedPause: true,
                    allowProtectionScanWarning: true);
                return true;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException
                or InvalidDataException or InvalidOperationException
                or JsonException or ArgumentException or
                HeartbeatNotReadyException)
            {
                lastFailure = exception;
            }
        }

        DatabaseGuardianLog.Write(
            "主守护 SCM 虽为 RUNNING，但可信心跳连续复核未通过，将重启：" +
            (lastFailure?.Message ?? "未知错误"));
        return false;
    }

    /// <summary>
    /// Creates the envelope before writing, then writes the payload and the authentication file. It
    /// re-reads both from disk and verifies them with the same key and purpose, so a mismatched
    /// pair makes this method throw. The purpose string binds the envelope to one use, and
    /// verification must pass the same value.
    /// </summary>
    private static void WriteAuthenticatedRecoveryDocument(
        string payloadPath,
        string authenticationPath,
        byte[] payload,
        string purpose)
    {
        var key = ReadAndVerifyMachineKeyForSystem();
        try
        {
            var envelope =
                EvveVik.Application.DatabaseGuardian.DatabaseGuardianAuthenticatedDocument
                    .CreateEnvelope(payload, key, purpose);
            WriteAtomicSystemFile(payloadPath, payload, replaceExisting: false);
            WriteAtomicSystemFile(
                authenticationPath,
                envelope,
                replaceExisting: false);
            EvveVik.Application
                .DatabaseGuardian.DatabaseGuardianAuthenticatedDocument.VerifyEnvelope(
                File.ReadAllBytes(payloadPath),
                File.ReadAllBytes(authenticationPath),
                key,
                purpose);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Loads both files before reading the key and returns the payload only if VerifyEnvelope
    /// completes without throwing. The key is zeroed before the method returns on every path.
    /// </summary>
    private static byte[] ReadAuthenticatedRecoveryDocument(
        string payloadPath,
        string authenticationPath,
        string purpose)
    {
        var payload = File.ReadAllBytes(payloadPath);
        var envelope = File.ReadAllBytes(authenticationPath);
        var key = ReadAndVerifyMachineKeyForSystem();
        try
        {
            EvveVik.Application.DatabaseGuardian.DatabaseGuardianAuthenticatedDocument
                .VerifyEnvelope(payload, envelope, key, purpose);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        return payload;
    }

    /// <summary>
    /// Copies a file whose content must match expectedSha256 into place through a uniquely named
    /// temporary file in the destination directory. Because the temporary file is on the same
    /// volume, File.Move with overwrite can replace the destination in one step.
    /// </summary>
    private static void CopyAtomicSystemFile(
        string source,
        string destination,
        string expectedSha256)
    {
        EnsureCurrentProcessIsLocalSystem();
        var directory = Path.GetDirectoryName(destination) ??
                        throw new InvalidDataException(
                            "SYSTEM 恢复文件没有父目录。");
        VerifyDirectoryChainContainsNoReparsePoints(
            directory,
            allowMissingLeaf: true);
        // The temporary name is hidden-style and unique per call. For example, "guardian.exe"
        // becomes ".guardian.exe.<32 hex GUID>.tmp", so concurrent copies cannot collide.
        var temporary = Path.Combine(
            directory,
            $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        try
        {
            CopyBoundFile(source, temporary, expectedSha256);
            // The ACL is locked before the move, so the destination never appears with default
            // permissions. It is applied again after the move because moving does not guarantee
            // the destination keeps those settings.
            ApplyLockedRuntimeFileAcl(temporary, expectEveryoneReadable: false);
            File.Move(temporary, destination, overwrite: true);
            ApplyLockedRuntimeFileAcl(destination, expectEveryoneReadable: false);
        }
        finally
        {
            // After a successful move the temporary file no longer exists and File.Delete does
            // nothing. After a failure it removes the partial copy. Errors here are ignored so
            // they do not hide the original exception.
            try
            {
                File.Delete(temporary);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Throws unless the file exists and its SHA-256 equals the expected value, ignoring case. An
    /// empty or whitespace expected value always fails, so a missing hash can never match.
    /// </summary>
    private static void VerifyRecoveryFile(string path, string expectedSha256)
    {
        if (!File.Exists(path) ||
            string.IsNullOrWhiteSpace(expectedSha256) ||
            !string.Equals(
                ComputeSha256(path),
                expectedSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "独立恢复文件缺失或摘要不一致：" + Path.GetFileName(path));
        }
    }

    /// <summary>
    /// A missing service is created with start= disabled, so it cannot start before its DACL and
    /// command are locked. The final rewrite switches it to auto start. The existing object is
    /// locked first, then given the strict security, then stopped if running, and only then
    /// reconfigured.
    /// </summary>
    private static void PrepareAndLockRecoveryServiceBeforeStart(
        VerifiedRecoveryHost recoveryHost)
    {
        EnsureCurrentProcessIsLocalSystem();
        LoadAndVerifyRecoveryHostPath(recoveryHost.ExecutablePath);
        // The executable path is quoted so that spaces in it are not split into arguments. This
        // produces the same form that TryParseServiceBinaryCommand expects, with the single
        // recovery argument after the quoted path.
        var binaryPath = "\"" + recoveryHost.ExecutablePath +
            "\" --database-guardian-recovery-service";
        if (TryQueryNamedService("LanletoSolnetixDatabaseGuardianRecovery") is null)
        {
            RunSc(
                new[]
                {
                    "create",
                    "LanletoSolnetixDatabaseGuardianRecovery",
                    "binPath=",
                    binaryPath,
                    "start=",
                    "disabled",
                    "obj=",
                    "LocalSystem",
                    "error=",
                    "normal",
                    "depend=",
                    "/",
                    "DisplayName=",
                    "新创佳为数据库守护恢复服务"
                },
                true);
        }

        // Locking before the stop and config steps limits who can change the service configuration
        // while it is still being rewritten.
        LockRecoveryServiceObjectImmediately();
        ApplyLockedServiceSecurityAndVerify(
            "LanletoSolnetixDatabaseGuardianRecovery");
        var serviceBeforeManage = TryQueryNamedService(
            "LanletoSolnetixDatabaseGuardianRecovery");
        if (serviceBeforeManage is not null &&
            serviceBeforeManage.State != ServiceState.Stopped)
        {
            // The stop result is not enforced here. The 30-second wait for Stopped is what
            // guarantees the service is down before its command line is rewritten.
            RunSc(new[] { "stop", "LanletoSolnetixDatabaseGuardianRecovery" }, false);
            WaitForNamedServiceState(
                "LanletoSolnetixDatabaseGuardianRecovery",
                ServiceState.Stopped,
                TimeSpan.FromSeconds(30));
        }

        RewriteAndLockRecoveryServiceConfiguration(recoveryHost, binaryPath);
    }

    /// <summary>
    /// Writes every setting that VerifyRecoveryServiceConfigurationAndFailurePolicy later checks,
    /// then verifies them. Every sc call passes true, while the stop call above passes false. The
    /// values must stay in step with that verification: auto start, LocalSystem, normal error
    /// control, no dependencies, the exact display name and command, and the three restart actions.
    /// </summary>
    private static void RewriteAndLockRecoveryServiceConfiguration(
        VerifiedRecoveryHost recoveryHost,
        string? command = null)
    {
        LoadAndVerifyRecoveryHostPath(recoveryHost.ExecutablePath);
        // When no command is passed, it is rebuilt in the same quoted form as in
        // PrepareAndLockRecoveryServiceBeforeStart.
        command ??= "\"" + recoveryHost.ExecutablePath +
            "\" --database-guardian-recovery-service";
        RunSc(
            new[]
            {
                "config",
                "LanletoSolnetixDatabaseGuardianRecovery",
                "binPath=",
                command,
                "start=",
                "auto",
                "obj=",
                "LocalSystem",
                "error=",
                "normal",
                "depend=",
                "/",
                "DisplayName=",
                "新创佳为数据库守护恢复服务"
            },
            true);
        RunSc(
            new[]
            {
                "description",
                "LanletoSolnetixDatabaseGuardianRecovery",
                "仅从固定、RSA 签名且 HMAC 封存的上一可用版本恢复数据库守护。"
            },
            true);
        // The reset period of 86400 seconds is one day. The three restarts wait 5, 15 and 60
        // seconds; these are the values VerifyRecoveryServiceFailureActions checks as 86_400 and
        // 5_000/15_000/60_000 milliseconds.
        RunSc(
            new[]
            {
                "failure",
                "LanletoSolnetixDatabaseGuardianRecovery",
                "reset=",
                "86400",
                "actions=",
                "restart/5000/restart/15000/restart/60000"
            },
            true);
        // Setting the failure flag to 1 lets the failure actions apply to non-crash failures as
        // well. The verifier rejects a flag of zero.
        RunSc(
            new[]
            {
                "failureflag",
                "LanletoSolnetixDatabaseGuardianRecovery",
                "1"
            },
            true);
        // Security is reapplied after the config changes and verified, and then the full
        // configuration is re-read. Any value sc did not store as written therefore throws.
        ApplyLockedServiceSecurityAndVerify(
            "LanletoSolnetixDatabaseGuardianRecovery");
        VerifyRecoveryServiceConfigurationAndFailurePolicy(recoveryHost);
    }

    private static void LockRecoveryServiceObjectImmediately()
    {
        // 先把现有服务对象锁到不授予管理员 SERVICE_CHANGE_CONFIG 的中间 DACL，
        // 随后再写入固定 binPath 与严格 DACL。
        RunSc(
            new[]
            {
                "sdset",
                "LanletoSolnetixDatabaseGuardianRecovery",
                "O:SYG:SYD:P(A;;0xF01FF;;;SY)(A;;0x2009D;;;BA)(A;;0x2008D;;;AU)"
            },
            true);
        EvveVik.Application.DatabaseGuardian
            .DatabaseGuardianServiceSecurityPolicy.ValidateLockedDescriptor(
                QueryServiceSecuritySddl(
                    "LanletoSolnetixDatabaseGuardianRecovery"));
    }

    /// <summary>
    /// Checks the host path, the recovery state and the service configuration before starting. It
    /// sends start only if the service is not already Running, and waits up to 30 seconds for
    /// Running. It verifies the configuration once more after the start, so a service that changed
    /// while starting is caught.
    /// </summary>
    private static void StartLockedRecoveryService(
        VerifiedRecoveryHost recoveryHost)
    {
        EnsureCurrentProcessIsLocalSystem();
        LoadAndVerifyRecoveryHostPath(recoveryHost.ExecutablePath);
        LoadAndVerifyRecoveryState(recoveryHost);
        VerifyRecoveryServiceConfigurationAndFailurePolicy(recoveryHost);
        var service = TryQueryNamedService(
            "LanletoSolnetixDatabaseGuardianRecovery");
        if (service?.State != ServiceState.Running)
        {
            RunSc(new[] { "start", "LanletoSolnetixDatabaseGuardianRecovery" }, true);
        }

        WaitForNamedServiceState(
            "LanletoSolnetixDatabaseGuardianRecovery",
            ServiceState.Running,
            TimeSpan.FromSeconds(30));
        VerifyRecoveryServiceConfigurationAndFailurePolicy(recoveryHost);
    }

    /// <summary>
    /// Overload that loads and verifies the recovery host itself before checking the service
    /// against it.
    /// </summary>
    private static void VerifyRecoveryServiceConfigurationAndFailurePolicy()
    {
        var recoveryHost = LoadAndVerifyRecoveryHost();
        VerifyRecoveryServiceConfigurationAndFailurePolicy(recoveryHost);
    }

    private static void VerifyRecoveryServiceConfigurationAndFailurePolicy(
        VerifiedRecoveryHost recoveryHost)
    {
        VerifyNamedGuardianServiceConfigurationAndFailurePolicy(
            "LanletoSolnetixDatabaseGuardianRecovery",
            recoveryHost.ExecutablePath,
            "--database-guardian-recovery-service",
            "新创佳为数据库守护恢复服务");
    }

    /// <summary>
    /// The expected arguments embed the configuration hash. A service command with a different
    /// --configuration-sha256 value therefore fails verification, and the main service command has
    /// to be rewritten whenever the configuration changes.
    /// </summary>
    private static void VerifyMainServiceConfigurationAndFailurePolicy(
        string configurationSha256)
    {
        VerifyNamedGuardianServiceConfigurationAndFailurePolicy(
            "LanletoSolnetixDatabaseGuardian",
            DatabaseGuardianRuntimePaths.ServiceExecutablePath,
            "--database-guardian-service --configuration-sha256 " +
                configurationSha256,
            "新创佳为数据库守护服务");
    }

    /// <summary>
    /// Throws unless the live SCM configuration matches every fixed value. It must be an
    /// own-process service with auto start, normal error control, LocalSystem, no load order group
    /// or dependencies, the exact display name (case-sensitive), and the expected executable and
    /// arguments (both ignoring case). The failure-action check runs only after all of these pass.
    /// </summary>
    private static void VerifyNamedGuardianServiceConfigurationAndFailurePolicy(
        string serviceName,
        string expectedExecutablePath,
        string expectedArguments,
        string expectedDisplayName)
    {
        var scm = OpenSCManager(null, null, ScManagerConnect);
        if (scm == IntPtr.Zero)
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "无法打开 SCM 以核验独立恢复服务配置。");
        }

        try
        {
            var service = OpenService(scm, serviceName, ServiceQueryConfig);
            if (service == IntPtr.Zero)
            {
                throw new Win32Exception(
                    Marshal.GetLastWin32Error(),
                    "无法打开独立恢复服务配置。");
            }

            try
            {
                var configuration = QueryRecoveryServiceConfiguration(service);
                if (configuration.ServiceType != ServiceWin32OwnProcess ||
                    configuration.StartType != ServiceAutoStart ||
                    configuration.ErrorControl != ServiceErrorNormal ||
                    !string.IsNullOrEmpty(configuration.LoadOrderGroup) ||
                    !string.IsNullOrEmpty(configuration.Dependencies) ||
                    !string.Equals(
                        configuration.ServiceStartName,
                        "LocalSystem",
                        StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(
                        configuration.DisplayName,
                        expectedDisplayName,
                        StringComparison.Ordinal) ||
                    !TryParseServiceBinaryCommand(
                        configuration.BinaryPathName,
                        out var executablePath,
                        out var arguments) ||
                    !string.Equals(
                        Path.GetFullPath(executablePath),
                        Path.GetFullPath(expectedExecutablePath),
                        StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(
                        arguments,
                        expectedArguments,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        $"服务 {serviceName} 的 ImagePath、账号、启动类型、进程类型或显示名不是固定安全值。");
                }

                VerifyRecoveryServiceFailureActions(service);
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }

    /// <summary>
    /// Uses the two-call pattern. The first query with no buffer must fail with
    /// ERROR_INSUFFICIENT_BUFFER and report a non-zero size; any other outcome throws. The second
    /// query fills a buffer of exactly that size.
    /// </summary>
    private static RecoveryServiceConfigurationSnapshot
        QueryRecoveryServiceConfiguration(IntPtr service)
    {
        QueryServiceConfigForRecovery(
            service,
            IntPtr.Zero,
            0,
            out var bytesNeeded);
        var error = Marshal.GetLastWin32Error();
        if (bytesNeeded == 0 || error != ErrorInsufficientBuffer)
        {
            throw new Win32Exception(
                error,
                "无法取得独立恢复服务配置缓冲区大小。");
        }

        // The checked cast throws OverflowException if the reported size does not fit in an int,
        // instead of allocating a truncated buffer.
        var buffer = Marshal.AllocHGlobal(checked((int)bytesNeeded));
        try
        {
            if (!QueryServiceConfigForRecovery(
                    service,
                    buffer,
                    bytesNeeded,
                    out _))
            {
                throw new Win32Exception(
                    Marshal.GetLastWin32Error(),
                    "无法读取独立恢复服务配置。");
            }

            // The structure's string fields point inside the unmanaged buffer, so each one is
            // copied into a managed string before the finally block frees it. A null pointer
            // becomes an empty string, which is what the empty-group and empty-dependency checks
            // rely on.
            var configuration = Marshal.PtrToStructure<RecoveryQueryServiceConfig>(
                buffer);
            return new RecoveryServiceConfigurationSnapshot(
                configuration.ServiceType,
                configuration.StartType,
                configuration.ErrorControl,
                Marshal.PtrToStringUni(configuration.BinaryPathName) ?? string.Empty,
                Marshal.PtrToStringUni(configuration.LoadOrderGroup) ?? string.Empty,
                Marshal.PtrToStringUni(configuration.Dependencies) ?? string.Empty,
                Marshal.PtrToStringUni(configuration.ServiceStartName) ?? string.Empty,
                Marshal.PtrToStringUni(configuration.DisplayName) ?? string.Empty);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Requires the failure actions to match what RewriteAndLockRecoveryServiceConfiguration set.
    /// The reset period must be 86400 seconds, there must be exactly three actions, and there must
    /// be no reboot message or command. Each action must be a restart with delays of 5000, 15000
    /// and 60000 ms in that order. The failure flag must also be set.
    /// </summary>
    private static void VerifyRecoveryServiceFailureActions(IntPtr service)
    {
        var actionsBuffer = QueryRecoveryServiceConfiguration2(
            service,
            ServiceConfigFailureActions);
        try
        {
            var actions = Marshal.PtrToStructure<RecoveryServiceFailureActions>(
                actionsBuffer);
            if (actions.ResetPeriod != 86_400 ||
                actions.ActionCount != 3 ||
                actions.Actions == IntPtr.Zero ||
                !string.IsNullOrEmpty(
                    Marshal.PtrToStringUni(actions.RebootMessage)) ||
                !string.IsNullOrEmpty(Marshal.PtrToStringUni(actions.Command)))
            {
                throw new InvalidDataException(
                    "独立恢复服务 failure actions 不是固定三段重启策略。");
            }

            var expectedDelays = new[] { 5_000u, 15_000u, 60_000u };
            // The action array is read element by element. Element i is at Actions plus i times
            // the marshalled struct size; for example, with a 8-byte struct the third action is at
            // offset 16.
            var size = Marshal.SizeOf<RecoveryServiceAction>();
            for (var i = 0; i < expectedDelays.Length; i++)
            {
                var action = Marshal.PtrToStructure<RecoveryServiceAction>(
                    IntPtr.Add(actions.Actions, checked(i * size)));
                if (action.Type != ScActionRestart ||
                    action.Delay != expectedDelays[i])
                {
                    throw new InvalidDataException(
                        "独立恢复服务 failure actions 类型或延时被修改。");
                }
            }
        }
        finally
        {
            // Each buffer from QueryRecoveryServiceConfiguration2 belongs to this method and is
            // freed in its own finally block, even when the checks throw.
            Marshal.FreeHGlobal(actionsBuffer);
        }

        var failureFlag = QueryRecoveryServiceConfiguration2(
            service,
            ServiceConfigFailureActionsFlag);
        try
        {
            // Only the first 32-bit value of the flag buffer is read. Zero means the failure
            // actions do not apply to non-crash failures.
            if (Marshal.ReadInt32(failureFlag) == 0)
            {
                throw new InvalidDataException(
                    "独立恢复服务未启用非崩溃失败恢复策略。");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(failureFlag);
        }
    }

    /// <summary>
    /// Returns an unmanaged buffer that the caller must release with Marshal.FreeHGlobal. It uses
    /// the same size-probe pattern as the basic configuration query.
    /// </summary>
    private static IntPtr QueryRecoveryServiceConfiguration2(
        IntPtr service,
        uint informationLevel)
    {
        QueryServiceConfig2ForRecovery(
            service,
            informationLevel,
            IntPtr.Zero,
            0,
            out var bytesNeeded);
        var error = Marshal.GetLastWin32Error();
        if (bytesNeeded == 0 || error != ErrorInsufficientBuffer)
        {
            throw new Win32Exception(
                error,
                "无法取得独立恢复服务扩展配置缓冲区大小。");
        }

        var buffer = Marshal.AllocHGlobal(checked((int)bytesNeeded));
        if (QueryServiceConfig2ForRecovery(
                service,
                informationLevel,
                buffer,
                bytesNeeded,
                out _))
        {
            return buffer;
        }

        // The error code is captured before the buffer is freed, so the exception reports the
        // failure of the query itself. The buffer is freed here because on failure it is never
        // handed to a caller.
        error = Marshal.GetLastWin32Error();
        Marshal.FreeHGlobal(buffer);
        throw new Win32Exception(
            error,
            "无法读取独立恢复服务扩展配置。");
    }
}
