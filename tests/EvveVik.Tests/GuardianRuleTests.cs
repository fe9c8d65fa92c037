using System.Security.Cryptography;
using System.Text;
using EvveVik.Application.DatabaseGuardian;

namespace EvveVik.Tests;

public class GuardianRuleTests
{
    [Fact]
    public void EngineProtectsNewestStableBackupsPerTypeAndLeavesTheRest()
    {
        var root = TestEnvironment.TempDirectory();
        var excluded = Directory.CreateDirectory(Path.Combine(root, "skip")).FullName;
        var old = DateTime.UtcNow.AddHours(-1);
        string Write(string name, int minutes)
        {
            var path = Path.Combine(root, name);
            File.WriteAllText(path, "backup");
            File.SetLastWriteTimeUtc(path, old.AddMinutes(minutes));
            return path;
        }
        var oldest = Write("pos_1.bak", 0);
        var newer = Write("pos_2.bak", 1);
        var newest = Write("pos_3.bak", 2);
        var log = Write("pos.trn", 0);
        Write("notes.txt", 3);
        Write(Path.Combine("skip", "other.bak"), 3);
        var empty = Path.Combine(root, "empty.trn");
        File.WriteAllText(empty, "");

        using var engine = new BackupFileGuardianEngine(new DatabaseGuardianConfiguration
        {
            WatchDirectories = [root],
            ExcludedDirectories = [excluded],
            StableSeconds = 10,
            AutomaticCopiesPerType = 2,
        });
        var snapshot = engine.ScanOnce(DateTimeOffset.UtcNow, paused: false);

        Assert.True(snapshot.ScanComplete);
        Assert.Equal(new[] { newer, newest, log }.Order(), snapshot.ProtectedFiles.Select(x => x.FullPath).Order());
        Assert.DoesNotContain(oldest, snapshot.ProtectedFiles.Select(x => x.FullPath));

        var paused = engine.ScanOnce(DateTimeOffset.UtcNow, paused: true);
        Assert.True(paused.Paused);
        Assert.Empty(paused.ProtectedFiles);
    }

    [Theory]
    [InlineData(new string[0], null, null, "启用数据库守护前，请至少选择一个备份目录。")]
    [InlineData(new[] { "a" }, "a/x.txt", null, "只能指定 .bak 或 .trn 备份文件")]
    [InlineData(new[] { "a" }, "b/x.bak", null, "指定文件必须位于已选择的备份目录中")]
    [InlineData(new[] { "a" }, null, "b", "排除目录必须是所选守护目录的下级目录")]
    [InlineData(new[] { "a", "a/b" }, null, "a/b", "排除目录不能等于或包含另一个独立守护目录")]
    [InlineData(new[] { "a" }, "a/ex/x.bak", "a/ex", "固定保护文件不能位于排除目录中")]
    public void EngineRefusesConfigurationsOutsideItsRules(string[] watch, string? explicitFile, string? excluded, string message)
    {
        var root = TestEnvironment.TempDirectory();
        var configuration = new DatabaseGuardianConfiguration
        {
            WatchDirectories = watch.Select(x => Path.Combine(root, x)).ToArray(),
            ExplicitFiles = explicitFile is null ? [] : [Path.Combine(root, explicitFile)],
            ExcludedDirectories = excluded is null ? [] : [Path.Combine(root, excluded)],
        };
        var error = Assert.Throws<InvalidOperationException>(() => BackupFileGuardianEngine.NormalizeAndValidate(configuration));
        Assert.StartsWith(message, error.Message);
    }

    [Fact]
    public void AuthenticatedDocumentVerifiesItsOwnEnvelopeAndRefusesTampering()
    {
        var key = DatabaseGuardianAuthenticatedDocument.GenerateMachineKey();
        var payload = Encoding.UTF8.GetBytes("{\"Enabled\":true}");
        var envelope = DatabaseGuardianAuthenticatedDocument.CreateEnvelope(payload, key, "configuration");

        DatabaseGuardianAuthenticatedDocument.VerifyEnvelope(payload, envelope, key, "configuration");

        var tampered = Encoding.UTF8.GetBytes("{\"Enabled\":false}");
        Assert.Throws<InvalidDataException>(() => DatabaseGuardianAuthenticatedDocument.VerifyEnvelope(tampered, envelope, key, "configuration"));
        Assert.Throws<InvalidDataException>(() => DatabaseGuardianAuthenticatedDocument.VerifyEnvelope(payload, envelope, DatabaseGuardianAuthenticatedDocument.GenerateMachineKey(), "configuration"));
        Assert.Throws<InvalidDataException>(() => DatabaseGuardianAuthenticatedDocument.VerifyEnvelope(payload, envelope, key, "status"));
    }

    [Fact]
    public void PauseIsAuthorizedOnlyForTheExecutableWithTheExpectedHash()
    {
        var exe = Path.Combine(TestEnvironment.TempDirectory(), "toolbox.exe");
        File.WriteAllText(exe, "toolbox");
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(exe)));

        Assert.True(DatabaseGuardianPauseAuthorizationPolicy.IsAuthorizedExecutableImage(sha.ToLowerInvariant(), exe));
        Assert.False(DatabaseGuardianPauseAuthorizationPolicy.IsAuthorizedExecutableImage(new string('0', 64), exe));
        Assert.False(DatabaseGuardianPauseAuthorizationPolicy.IsAuthorizedExecutableImage(sha, "toolbox.exe"));
    }

    [Fact]
    public void MaintenanceCandidateMustMatchTheSignedReleaseAndRaiseTheSequence()
    {
        var sealedCfg = new DatabaseGuardianConfiguration { ToolboxExecutableSha256 = "AA", ReleaseSequence = 5 };
        DatabaseGuardianVerifiedRelease Release(long sequence, string sha) =>
            new(new DatabaseGuardianReleasePayload(1, "k", "p", "1.0.0", sequence, "", 1, sha), sha);
        var upgrade = new DatabaseGuardianConfiguration { ToolboxExecutableSha256 = "BB", ReleaseSequence = 6 };

        DatabaseGuardianMaintenanceAuthorization.ValidateVerifiedCandidate(sealedCfg, upgrade, Release(6, "bb"));
        Assert.Throws<InvalidDataException>(() => DatabaseGuardianMaintenanceAuthorization.ValidateVerifiedCandidate(sealedCfg, upgrade, Release(6, "CC")));
        var replay = new DatabaseGuardianConfiguration { ToolboxExecutableSha256 = "BB", ReleaseSequence = 5 };
        Assert.Throws<InvalidDataException>(() => DatabaseGuardianMaintenanceAuthorization.ValidateVerifiedCandidate(sealedCfg, replay, Release(5, "BB")));
        var disable = new DatabaseGuardianConfiguration { Enabled = false, ToolboxExecutableSha256 = "AA", ReleaseSequence = 5 };
        Assert.Throws<InvalidDataException>(() => DatabaseGuardianMaintenanceAuthorization.ValidateVerifiedCandidate(sealedCfg, disable, Release(5, "AA")));
        DatabaseGuardianMaintenanceAuthorization.ValidateVerifiedCandidate(sealedCfg, disable, Release(5, "AA"), allowAuthenticatedPermanentDisable: true);
    }

    [Theory]
    [InlineData(true, true, true, false, true, false, DatabaseGuardianInterruptedRecoveryHostUpgradeAction.CommitCandidate)]
    [InlineData(false, true, true, false, false, true, DatabaseGuardianInterruptedRecoveryHostUpgradeAction.HandoffRollback)]
    [InlineData(false, true, false, true, false, true, DatabaseGuardianInterruptedRecoveryHostUpgradeAction.CompleteRollback)]
    [InlineData(true, false, false, false, true, false, DatabaseGuardianInterruptedRecoveryHostUpgradeAction.Indeterminate)]
    public void InterruptedRecoveryHostUpgradeIsResolvedFromHostsAndPointer(bool cfgCand, bool cfgPrev, bool runCand, bool runPrev, bool ptrCand, bool ptrPrev, DatabaseGuardianInterruptedRecoveryHostUpgradeAction expected) =>
        Assert.Equal(expected, DatabaseGuardianInterruptedRecoveryHostUpgradePolicy.Decide(cfgCand, cfgPrev, runCand, runPrev, ptrCand, ptrPrev));

    [Theory]
    [InlineData(true, true, false, DatabaseGuardianMaintenanceRecoveryAction.FinalizeCommittedRelease)]
    [InlineData(true, false, true, DatabaseGuardianMaintenanceRecoveryAction.RollbackToPreviousRelease)]
    [InlineData(false, false, true, DatabaseGuardianMaintenanceRecoveryAction.FinalizeCommittedRelease)]
    [InlineData(false, false, false, DatabaseGuardianMaintenanceRecoveryAction.RollbackToPreviousRelease)]
    public void InterruptedMaintenanceFollowsResultThenCommitEvidence(bool resultExists, bool success, bool evidence, DatabaseGuardianMaintenanceRecoveryAction expected) =>
        Assert.Equal(expected, DatabaseGuardianMaintenanceCommitPolicy.Decide(resultExists, success, evidence));

    [Fact]
    public void PauseLeaseNeedsTheClientsActiveSessionAndBreaksWhenSessionsChange()
    {
        DatabaseGuardianInteractiveSession Session(int id, DatabaseGuardianInteractiveSessionState state, DatabaseGuardianInteractiveSessionLockState lockState = DatabaseGuardianInteractiveSessionLockState.Unlocked) =>
            new(id, state, "PC\\chief", lockState);
        var sessions = new[] { Session(1, DatabaseGuardianInteractiveSessionState.Active) };

        Assert.True(DatabaseGuardianInteractiveSessionPolicy.TryCreateLease(sessions, 1, out var lease).AllowPause);
        Assert.True(DatabaseGuardianInteractiveSessionPolicy.ValidateLease(lease!, sessions).AllowPause);
        Assert.False(DatabaseGuardianInteractiveSessionPolicy.ValidateLease(lease!, [Session(1, DatabaseGuardianInteractiveSessionState.Active, DatabaseGuardianInteractiveSessionLockState.Locked)]).AllowPause);
        Assert.False(DatabaseGuardianInteractiveSessionPolicy.TryCreateLease([Session(1, DatabaseGuardianInteractiveSessionState.Disconnected)], 1, out _).AllowPause);
        Assert.False(DatabaseGuardianInteractiveSessionPolicy.TryCreateLease(sessions, 0, out _).AllowPause);
    }
}
