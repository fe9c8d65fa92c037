/*
 * Decides whether a program started in a user session gets blocked, and whether a program exactly
 * matches an allow-list entry. ShouldBlock checks in order: session 0, LocalSystem, blank names
 * and NeverBlockExecutableNames all pass first. Names in ExactBlockedExecutableNames are then
 * blocked. mmc.exe is blocked only when its command line opens a snap-in that the regex
 * recognises. IsControlledExecutableName is a name-only view that counts mmc.exe as controlled
 * whatever it opens. IsExactWhitelistMatch is separate and needs both the full path and the
 * SHA-256 to agree.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EvveVik.Application.DatabaseGuardian;

public static class DatabaseGuardianControlProcessPolicy
{
    /// <summary>
    /// Case-insensitive; whitespace in the pattern is ignored, except for the escaped spaces in the
    /// SQL Server names. It matches a .msc name, optionally behind a directory, that starts the
    /// command line or follows whitespace or a quote, and that ends at whitespace, a quote or the
    /// end. For example, mmc.exe "C:\Windows\system32\services.msc" matches. SQLServerManager15.msc
    /// matches through the second branch. devmgmt.msc does not match.
    /// </summary>
    private static readonly Regex ServiceOrSqlSnapInRegex = new(
        @"(?ix)(?:^|[\s\""'])
          (?:[^\""\'\r\n]*[\\/])?
          (?:
            (?:services|compmgmt|taskschd|SQL\ Server\ Enterprise\ Manager|SQL\ Server\ Configuration\ Manager)\.msc
            |SQLServerManager[^\s\""']*\.msc
          )
          (?=$|[\s\""'])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matched against the leaf file name only, ignoring case, so C:\Tools\PSEXEC.EXE is caught
    /// whatever its folder.
    /// </summary>
    public static readonly IReadOnlySet<string> ExactBlockedExecutableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // 命令解释器和终端宿主分别是普通批处理与高权限控制路径，名称匹配应直接阻断。
        "cmd.exe", "powershell.exe", "powershell_ise.exe", "pwsh.exe", "wt.exe", "cscript.exe", "wscript.exe", "mshta.exe",
        // LOLBIN、服务与任务控制工具不是会话守护者自己的正常职责，无论命令行是否可读都应阻断。
        "winrs.exe", "sc.exe", "net.exe", "net1.exe", "wmic.exe", "wbemtest.exe", "schtasks.exe", "at.exe", "servermanager.exe",
        // 系统管理与进程/注册表编辑器是绕过页面隔离的主要入口；它们不是数据库维护动作的正常依赖。
        "taskmgr.exe", "taskkill.exe", "tskill.exe", "regedit.exe", "regedt32.exe", "reg.exe", "regini.exe", "msconfig.exe",
        "procexp.exe", "procexp32.exe", "procexp64.exe", "procexp64a.exe", "processhacker.exe", "systeminformer.exe", "systeminformer64.exe",
        "processlasso.exe", "processlasso64.exe", "resmon.exe", "serviwin.exe",
        // 服务包装和远程执行工具能把用户带出筛选后的页面语义，必须保持阻断，即便命令行显示为普通副作用。
        "nssm.exe", "psservice.exe", "psservice64.exe", "psexec.exe", "psexec64.exe", "psexec64a.exe", "paexec.exe", "subinacl.exe", "setacl.exe", "setacl64.exe",
        "installutil.exe", "prunsrv.exe", "prunsrv64.exe", "winsw.exe",
        // 直接 SQL 客户端会绕过页面与 SQL 会话视图，按名称阻断。
        "sqlmangr.exe", "ssms.exe", "sqlwb.exe", "isqlw.exe", "isql.exe", "sqlcmd.exe", "osql.exe", "sqlps.exe", "profiler.exe", "sqlprofiler.exe",
        "dtsrun.exe", "dtexec.exe", "dtswiz.exe", "dtswizard.exe",
        // 第三方数据库客户端同样显式列出并阻断。
        "azuredatastudio.exe", "navicat.exe", "navicat64.exe", "heidisql.exe", "dbeaver.exe", "dbeaver-ce.exe", "datagrip64.exe", "dbartisan.exe"
    };

    /// <summary>
    /// ShouldBlock checks this set before the blocked set, so a name present in both is allowed.
    /// </summary>
    public static readonly IReadOnlySet<string> NeverBlockExecutableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // Windows、SQL 服务和数据库运行时是被保护的工作负载；即使未来规则误匹配也不能被阻断。
        "services.exe", "svchost.exe", "sqlservr.exe", "sqlagent.exe", "sqlbrowser.exe", "sqlwriter.exe", "bcp.exe", "mysqld.exe", "postgres.exe"
    };

    /// <summary>
    /// Null or empty input yields an empty leaf and therefore false.
    /// </summary>
    public static bool IsControlledExecutableName(string executableName)
    {
        var leaf = Path.GetFileName(executableName ?? string.Empty);
        return ExactBlockedExecutableNames.Contains(leaf) || string.Equals(leaf, "mmc.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false on blank inputs or a path that cannot be normalized. Otherwise both sides are
    /// normalized with GetFullPath, so relative paths resolve against the current directory. Path
    /// and hash are then compared ignoring case, which makes hex case irrelevant. A null list or
    /// null entries simply never match.
    /// </summary>
    public static bool IsExactWhitelistMatch(IEnumerable<DatabaseGuardianProgramWhitelistEntry> whitelist, string executablePath, string executableSha256)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || string.IsNullOrWhiteSpace(executableSha256))
        {
            return false;
        }
        string fullExecutablePath;
        try
        {
            fullExecutablePath = Path.GetFullPath(executablePath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
        foreach (var entry in whitelist ?? Array.Empty<DatabaseGuardianProgramWhitelistEntry>())
        {
            if (entry is null)
            {
                continue;
            }
            try
            {
                // A null entry path makes GetFullPath throw an ArgumentException subtype, which
                // the filter below turns into a skipped entry.
                if (string.Equals(Path.GetFullPath(entry.ExecutablePath), fullExecutablePath, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(entry.ExecutableSha256, executableSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // 无效路径只作为不匹配条目跳过。
            }
        }
        return false;
    }

    public static bool ShouldBlock(string executableName, string commandLine, int sessionId, bool runsAsLocalSystem)
    {
        var leaf = Path.GetFileName(executableName ?? string.Empty);
        // Session 0 or below and LocalSystem processes are outside this policy, as is any name
        // that reduces to a blank leaf.
        if (sessionId <= 0 || runsAsLocalSystem || string.IsNullOrWhiteSpace(leaf) || NeverBlockExecutableNames.Contains(leaf))
        {
            return false;
        }
        if (ExactBlockedExecutableNames.Contains(leaf))
        {
            return true;
        }
        // mmc.exe 只在命令行打开服务、计算机管理、任务计划程序或 SQL Server 的 .msc 管理单元时阻断；
        // 其他或空白命令行继续放行。
        return string.Equals(leaf, "mmc.exe", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(commandLine)
            && ServiceOrSqlSnapInRegex.IsMatch(commandLine);
    }
}
