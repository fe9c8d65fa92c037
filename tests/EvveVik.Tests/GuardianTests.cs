using System.Text;
using System.Text.Json;
using EvveVik.App;
using EvveVik.Application.DatabaseGuardian;

namespace EvveVik.Tests;

public class GuardianTests
{
    private static readonly string ActiveId = new('A', 32);
    private static readonly string PreviousId = new('b', 32);
    private static readonly string Sha = new('C', 64);

    [Fact]
    public void RecoveryPointer_RoundTrips_AndRejectsTamperingOrWrongKey()
    {
        var key = DatabaseGuardianAuthenticatedDocument.GenerateMachineKey();
        var pointer = new DatabaseGuardianRecoveryPointer(1, DateTimeOffset.UtcNow, ActiveId, PreviousId);
        var document = DatabaseGuardianRecoveryGenerationPolicy.CreatePointerDocument(pointer, key);

        Assert.Equal(pointer, DatabaseGuardianRecoveryGenerationPolicy.VerifyPointerDocument(document, key));
        Assert.True(DatabaseGuardianRecoveryGenerationPolicy.GetRetainedGenerationIds(pointer)
            .SetEquals([ActiveId, PreviousId.ToUpperInvariant()]));
        Assert.Throws<InvalidDataException>(() => DatabaseGuardianRecoveryGenerationPolicy.VerifyPointerDocument(
            document, DatabaseGuardianAuthenticatedDocument.GenerateMachineKey()));
        var tampered = Encoding.UTF8.GetString(document).Replace(
            Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(pointer)),
            Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(pointer with { ActiveGenerationId = new string('D', 32) })));
        Assert.Throws<InvalidDataException>(() => DatabaseGuardianRecoveryGenerationPolicy.VerifyPointerDocument(
            Encoding.UTF8.GetBytes(tampered), key));
        Assert.Throws<InvalidDataException>(() => DatabaseGuardianRecoveryGenerationPolicy.CreatePointerDocument(
            pointer with { ActiveGenerationId = "../x" }, key));
    }

    [Theory]
    [InlineData("0123456789abcdef0123456789ABCDEF", true)]
    [InlineData("0123456789abcdef0123456789ABCDE", false)]
    [InlineData("0123456789abcdef0123456789ABCDEG", false)]
    public void GenerationIds_AreExactly32Hex(string id, bool valid) =>
        Assert.Equal(valid, DatabaseGuardianRecoveryGenerationPolicy.IsValidGenerationId(id));

    [Fact]
    public void ServiceCommand_RoundTripsCanonicalForm_AndRecognisesLegacy()
    {
        var arguments = DatabaseGuardianServiceCommandPolicy.BuildCanonicalArguments(Sha.ToLowerInvariant());
        Assert.Equal("--database-guardian-service --configuration-sha256 " + Sha, arguments);
        Assert.True(DatabaseGuardianServiceCommandPolicy.TryParseCanonicalArguments(arguments, out var parsed));
        Assert.Equal(Sha, parsed);
        Assert.False(DatabaseGuardianServiceCommandPolicy.TryParseCanonicalArguments(arguments + " --extra", out _));
        Assert.False(DatabaseGuardianServiceCommandPolicy.TryParseCanonicalArguments("--database-guardian-service", out _));
        Assert.True(DatabaseGuardianServiceCommandPolicy.IsLegacyArguments(" --database-guardian-service "));
        Assert.False(DatabaseGuardianServiceCommandPolicy.IsLegacyArguments(arguments));
        Assert.Throws<ArgumentException>(() => DatabaseGuardianServiceCommandPolicy.BuildCanonicalArguments("abc"));
    }

    [Theory]
    // sc sdshow 打印的形式（sdset 写入的是 LockedDescriptor 的十六进制掩码）
    [InlineData("D:P(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;SY)(A;;CCLCSWRPLORC;;;BA)(A;;CCLCSWLORC;;;AU)", true)]
    [InlineData("D:P(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;SY)(A;;CCLCSWRPLORC;;;BA)(A;;CCLCSWLORC;;;AU)S:(AU;FA;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;WD)", true)]
    [InlineData("D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)", false)]
    [InlineData("", false)]
    public void ServiceSecurity_AcceptsOnlyTheLockedDacl(string sddl, bool locked)
    {
        Assert.Equal(locked, DatabaseGuardianServiceSecurityPolicy.IsLockedDescriptor(sddl));
        if (!locked)
        {
            Assert.Throws<InvalidDataException>(() => DatabaseGuardianServiceSecurityPolicy.ValidateLockedDescriptor(sddl));
        }
    }

    [Fact]
    public void WhitelistProtocol_VersionGate_SettingsAndEquality()
    {
        Assert.False(DatabaseGuardianWhitelistProtocolPolicy.SupportsWhitelistConfiguration("1.0.364.0"));
        Assert.True(DatabaseGuardianWhitelistProtocolPolicy.SupportsWhitelistConfiguration("1.0.365"));
        Assert.False(DatabaseGuardianWhitelistProtocolPolicy.SupportsWhitelistConfiguration(""));

        var root = TestEnvironment.TempDirectory();
        DatabaseGuardianConfiguration Config(string[] excluded, string sha) => new()
        {
            ExcludedDirectories = excluded,
            ControlProgramWhitelist = [new() { ExecutablePath = Path.Combine(root, "a.exe"), ExecutableSha256 = sha }]
        };
        var a = Config([Path.Combine(root, "x"), Path.Combine(root, "y") + "/"], Sha);
        Assert.True(DatabaseGuardianWhitelistProtocolPolicy.HasWhitelistSettings(a));
        Assert.False(DatabaseGuardianWhitelistProtocolPolicy.HasWhitelistSettings(new DatabaseGuardianConfiguration()));
        Assert.True(DatabaseGuardianWhitelistProtocolPolicy.WhitelistSettingsEqual(a, Config([Path.Combine(root, "y"), Path.Combine(root, "x")], Sha.ToLowerInvariant())));
        Assert.False(DatabaseGuardianWhitelistProtocolPolicy.WhitelistSettingsEqual(a, Config([Path.Combine(root, "x")], Sha)));
        Assert.False(DatabaseGuardianWhitelistProtocolPolicy.WhitelistSettingsEqual(a, Config([Path.Combine(root, "x"), Path.Combine(root, "y")], new string('D', 64))));
    }

    [Theory]
    // cfgEnabled, statusEnabled, paused, allowPause, guardActive, protected, pending, visible => acceptable, requireGuard
    [InlineData(true, true, false, false, true, 3, 1, 3, true, true)]
    [InlineData(true, false, false, false, false, 0, 0, 0, false, false)]
    [InlineData(true, true, true, false, false, 0, 0, 0, false, false)]
    [InlineData(true, true, true, true, false, 0, 0, 0, true, false)]
    [InlineData(false, false, false, false, false, 0, 0, 0, true, false)]
    [InlineData(false, false, false, false, true, 0, 0, 0, false, false)]
    [InlineData(true, true, false, false, true, 1, 0, 2, false, false)]
    public void RecoveryHealth_Decisions(bool cfg, bool enabled, bool paused, bool allowPause, bool guard,
        int protectedCount, int pending, int visible, bool acceptable, bool requireGuard)
    {
        var decision = DatabaseGuardianRecoveryHealthPolicy.Evaluate(cfg, enabled, paused, allowPause, guard, protectedCount, pending, visible);
        Assert.Equal(acceptable, decision.IsAcceptable);
        Assert.Equal(requireGuard, decision.RequireControlGuard);
        Assert.Equal(acceptable, string.IsNullOrEmpty(decision.Reason));
    }

    [Theory]
    [InlineData(5, "AA", 5, "aa", DatabaseGuardianRecoveryHostUpgradeAction.NoChange)]
    [InlineData(5, "AA", 6, "BB", DatabaseGuardianRecoveryHostUpgradeAction.SwitchToCandidate)]
    [InlineData(5, "AA", 5, "BB", DatabaseGuardianRecoveryHostUpgradeAction.Refuse)]
    public void RecoveryHostUpgrade_Decisions(long previous, string previousHash, long candidate, string candidateHash,
        DatabaseGuardianRecoveryHostUpgradeAction expected) =>
        Assert.Equal(expected, DatabaseGuardianRecoveryHostUpgradePolicy.Evaluate(previous, previousHash, candidate, candidateHash).Action);

    public static TheoryData<string> BadReleaseEnvelopes()
    {
        static string Envelope(string algorithm, string keyId, string signature = "AAAA") => JsonSerializer.Serialize(
            new DatabaseGuardianReleaseEnvelope(1, algorithm, Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(
                new DatabaseGuardianReleasePayload(1, keyId, DatabaseGuardianReleaseAuthorization.ProductName, "1.0.400", 9, "x", 1, new string('0', 64)))), signature));
        return new()
        {
            "",
            "not json",
            new string(' ', DatabaseGuardianOfficialReleasePolicy.MaximumAuthorizationBytes) + "{}",
            Envelope("RSA-2048-SHA1", DatabaseGuardianReleaseAuthorization.ProductionKeyId),
            Envelope(DatabaseGuardianReleaseAuthorization.SignatureAlgorithm, new string('0', 64)),
            Envelope(DatabaseGuardianReleaseAuthorization.SignatureAlgorithm, DatabaseGuardianReleaseAuthorization.ProductionKeyId),
        };
    }

    [Theory]
    [MemberData(nameof(BadReleaseEnvelopes))]
    public void ReleaseVerifier_RejectsMalformedOversizedForeignOrUnsignedEnvelopes(string envelope)
    {
        var exe = Path.Combine(TestEnvironment.TempDirectory(), "candidate.exe");
        File.WriteAllBytes(exe, [1]);
        Assert.Throws<InvalidDataException>(() =>
            DatabaseGuardianReleaseAuthorizationVerifier.VerifyProductionCandidate(exe, envelope, 1));
    }

    [Fact]
    public void StatusSummary_DescribesMissingRunningPausedAndStaleHeartbeats()
    {
        Assert.Equal("数据库守护服务未安装", new DatabaseGuardianStatus { State = "数据库守护服务未安装" }.Summary);

        var running = new DatabaseGuardianStatus
        {
            State = "守护运行中", Version = "1.0.400", Enabled = true, ProtectedCount = 4, PendingCount = 1,
            ControlProcessGuardActive = true, ControlProcessGuardHealthy = true, ScanIntervalSeconds = 5,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
        Assert.Contains("已保护 4 个备份文件，等待稳定 1 个", running.Summary);
        Assert.Contains("入口守护运行正常", running.Summary);
        Assert.DoesNotContain("超时", running.Summary);

        running.Paused = true;
        Assert.DoesNotContain("已保护", running.Summary);
        running.UpdatedAtUtc = DateTimeOffset.UtcNow.AddMinutes(-5);
        Assert.Contains("心跳已超时", running.Summary);
    }

    [Fact]
    public void RuntimePaths_FollowTheRoot_AndRejectLeavesOutsideOrOccupiedByDirectories()
    {
        var original = DatabaseGuardianRuntimePaths.RootDirectory;
        var root = TestEnvironment.TempDirectory();
        try
        {
            DatabaseGuardianRuntimePaths.RootDirectory = root;
            Assert.StartsWith(root, DatabaseGuardianRuntimePaths.StatusPath);
            Assert.StartsWith(Path.Combine(root, "recovery"), DatabaseGuardianRuntimePaths.RecoveryGenerationPointerPath);
            DatabaseGuardianRuntimePaths.EnsureRuntimeRootIsTrusted();
            DatabaseGuardianRuntimePaths.EnsureRuntimeLeafIsRegularOrMissing(DatabaseGuardianRuntimePaths.StatusPath);
            File.WriteAllText(DatabaseGuardianRuntimePaths.StatusPath, "{}");
            DatabaseGuardianRuntimePaths.EnsureRuntimeLeafIsRegularOrMissing(DatabaseGuardianRuntimePaths.StatusPath);

            Directory.CreateDirectory(DatabaseGuardianRuntimePaths.ControlGuardStatusPath);
            Assert.Throws<InvalidDataException>(() =>
                DatabaseGuardianRuntimePaths.EnsureRuntimeLeafIsRegularOrMissing(DatabaseGuardianRuntimePaths.ControlGuardStatusPath));
            File.CreateSymbolicLink(DatabaseGuardianRuntimePaths.ConfigurationPath, DatabaseGuardianRuntimePaths.StatusPath);
            Assert.Throws<InvalidDataException>(() =>
                DatabaseGuardianRuntimePaths.EnsureRuntimeLeafIsRegularOrMissing(DatabaseGuardianRuntimePaths.ConfigurationPath));
            Assert.Throws<InvalidDataException>(() =>
                DatabaseGuardianRuntimePaths.EnsureRuntimeLeafIsRegularOrMissing(Path.Combine(root + "-other", "status.json")));

            var linkedRoot = Path.Combine(TestEnvironment.TempDirectory(), "linked");
            Directory.CreateSymbolicLink(linkedRoot, root);
            DatabaseGuardianRuntimePaths.RootDirectory = linkedRoot;
            Assert.Throws<InvalidDataException>(DatabaseGuardianRuntimePaths.EnsureRuntimeRootIsTrusted);
        }
        finally
        {
            DatabaseGuardianRuntimePaths.RootDirectory = original;
        }
    }

    [Fact]
    public async Task ReadStatus_NeverNull_SynthesisesMissingAndUnreadableStates()
    {
        var original = DatabaseGuardianRuntimePaths.RootDirectory;
        try
        {
            DatabaseGuardianRuntimePaths.RootDirectory = TestEnvironment.TempDirectory();
            Assert.Equal("数据库守护服务未安装", (await DatabaseGuardianManager.ReadStatusAsync()).Summary);
            File.WriteAllText(DatabaseGuardianRuntimePaths.StatusPath, "{ broken");
            var unreadable = await DatabaseGuardianManager.ReadStatusAsync();
            Assert.Equal("无法读取守护状态", unreadable.State);
            Assert.False(string.IsNullOrEmpty(unreadable.LastError));
            File.WriteAllText(DatabaseGuardianRuntimePaths.StatusPath, """{"state":"守护运行中","protectedCount":2,"enabled":true}""");
            var status = await DatabaseGuardianManager.ReadStatusAsync();
            Assert.Equal((2, true), (status.ProtectedCount, status.Enabled));
        }
        finally
        {
            DatabaseGuardianRuntimePaths.RootDirectory = original;
        }
    }

    [Fact]
    public void Log_RotatesBySize_AndSwallowsItsOwnErrors()
    {
        var original = DatabaseGuardianRuntimePaths.RootDirectory;
        var root = TestEnvironment.TempDirectory();
        try
        {
            DatabaseGuardianRuntimePaths.RootDirectory = root;
            var big = new string('x', (int)DatabaseGuardianLog.MaximumBytes);
            DatabaseGuardianLog.Write("first " + big);
            DatabaseGuardianLog.Write("second");
            Assert.Contains("first", File.ReadAllText(DatabaseGuardianRuntimePaths.LogPath + ".1"));
            var current = File.ReadAllText(DatabaseGuardianRuntimePaths.LogPath);
            Assert.Contains("second", current);
            Assert.DoesNotContain("first", current);

            DatabaseGuardianRuntimePaths.RootDirectory = Path.Combine(DatabaseGuardianRuntimePaths.LogPath, "not-a-directory");
            DatabaseGuardianLog.Write("lost");
        }
        finally
        {
            DatabaseGuardianRuntimePaths.RootDirectory = original;
        }
    }

    [Fact]
    public void Validate_NormalizesAndClampsAValidScope()
    {
        var root = TestEnvironment.TempDirectory();
        var normalized = BackupFileGuardianEngine.NormalizeAndValidate(new DatabaseGuardianConfiguration
        {
            WatchDirectories = [Path.Combine(root, "w"), Path.Combine(root, "w") + "/"],
            ExplicitFiles = [Path.Combine(root, "w", "db.BAK")],
            ExcludedDirectories = [Path.Combine(root, "w", "old")],
            ScanIntervalSeconds = 1, StableSeconds = 100_000, AutomaticCopiesPerType = 9,
            ToolboxExecutableSha256 = Sha.ToLowerInvariant()
        });
        Assert.Single(normalized.WatchDirectories);
        Assert.Equal((2, 600, 5), (normalized.ScanIntervalSeconds, normalized.StableSeconds, normalized.AutomaticCopiesPerType));
        Assert.Equal(Sha, normalized.ToolboxExecutableSha256);
    }

    [Fact]
    public void OfflineRecoveryValidation_NeedsAnEnabledSealedDriveLetterScope()
    {
        // 离线回滚配置必须仍为启用、不带一次性授权，且只用本机盘符路径（Linux 上不存在盘符，一律拒绝）。
        var root = TestEnvironment.TempDirectory();
        Assert.Throws<InvalidDataException>(() => DatabaseGuardianOfflineRecoveryPolicy.ValidateOfflineRollbackConfiguration(
            new DatabaseGuardianConfiguration { Enabled = false }));
        Assert.Throws<InvalidDataException>(() => DatabaseGuardianOfflineRecoveryPolicy.ValidateOfflineDisabledRollbackConfiguration(
            new DatabaseGuardianConfiguration { Enabled = false, PermanentDisableAuthorizationProcessId = 7, PermanentDisableAuthorizationNonce = Sha }));
        Assert.Throws<InvalidDataException>(() => DatabaseGuardianOfflineRecoveryPolicy.ValidateOfflineRollbackConfiguration(
            new DatabaseGuardianConfiguration { WatchDirectories = [root] }));
        Assert.False(DatabaseGuardianOfflineRecoveryPolicy.ValidateOfflineDisabledRollbackConfiguration(
            new DatabaseGuardianConfiguration { Enabled = false }).Enabled);
    }
}
