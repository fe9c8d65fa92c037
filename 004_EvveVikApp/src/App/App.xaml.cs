/*
 * Picks one of several process roles from command-line switches, then either runs that role and
 * exits or opens the main window. OnStartup checks the switches in a fixed order: the self-update
 * helper, the guardian service hosts, guardian handoff, installer and recovery modes,
 * configuration validation and the backup agent. Each of these sets Environment.ExitCode or logs
 * its failure, calls Shutdown, and returns without starting the generic host. Only the interactive
 * path enforces a single instance, starts the host, shows MainWindow bound to the MainViewModel
 * singleton, and opens the activation server so later launches restore this window. A class-wide
 * Click handler throttles repeated button clicks, and OnExit resumes guardian protection and tears
 * down the instance claim and host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using EvveVik.Application.Interfaces;
using EvveVik.Infrastructure.Configuration;
using EvveVik.Infrastructure.Data.Excel;
using EvveVik.Infrastructure.Data.Repositories;
using EvveVik.Infrastructure.Data.SqlServer;
using EvveVik.Infrastructure.Update;
using EvveVik.App.ViewModels;
using EvveVik.Application.DatabaseGuardian;
using System.Windows.Threading;
using System.IO;
using System.Text.Json;

namespace EvveVik.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Holds the cross-process primary-instance claim; it is taken with TryBecomePrimary in
    /// OnStartup and disposed in OnExit.
    /// </summary>
    private readonly SingleInstanceCoordinator _singleInstance = new();
    /// <summary>
    /// Keys click state weakly by button, so an entry goes away when its button is collected and
    /// the table never keeps controls alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ButtonBase, ButtonClickState> ButtonClickStates = new();
    /// <summary>
    /// Three quarters of a second in Stopwatch ticks; with a 10,000,000 Hz frequency this is
    /// 10,000,000 * 3 / 4 = 7,500,000 ticks, and multiplying first keeps the integer math from
    /// truncating to zero.
    /// </summary>
    private static readonly long ButtonClickGuardTicks = Stopwatch.Frequency * 3 / 4;
    /// <summary>
    /// Built when App is constructed but started only on the interactive path, so the command-line
    /// modes never run its hosted services.
    /// </summary>
    private readonly IHost _host = Host.CreateDefaultBuilder()
        .UseContentRoot(AppContext.BaseDirectory)
        .ConfigureAppConfiguration((_, configuration) =>
        {
            // Clearing the default sources drops environment variables, command-line arguments and
            // the other default providers, so only the values below and appsettings.json apply.
            configuration.Sources.Clear();
            configuration.SetBasePath(AppContext.BaseDirectory);
            // Later configuration sources override earlier ones, so any key also set in
            // appsettings.json wins over these in-memory defaults.
            configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionDefaults:Database"]        = "pos",
                ["ConnectionDefaults:TimeoutSeconds"]  = "10",
                ["ImportDefaults:BatchSize"]           = "500",
                ["ImportDefaults:ConflictPolicy"]      = "Skip",
                ["Logging:Level"]          = "Information",
                ["Logging:SqlitePath"]     = @"%LocalAppData%\JiaweiImporter\logs.db",
                ["Update:Enabled"]         = "true",
                ["Update:ManifestUrl"]     = "http://update-server.example:888/updates/solnetix-supplier-import/update.json",
            });
            // Optional, so a missing file leaves the defaults in force; reloadOnChange lets edits
            // reach consumers that read configuration again while the app runs.
            configuration.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
        })
        .ConfigureServices(services =>
        {
            // Every registration is a singleton, so MainViewModel and all its dependencies are
            // shared for the life of the host.
            services.AddSingleton<SolnetixIniParser>();
            services.AddSingleton<ISolnetixConnectionFactory, SolnetixConnectionFactory>();
            services.AddSingleton<IImportFileReader, ImportFileReader>();
            services.AddSingleton<IBasicDataImportService, BasicDataImportService>();
            services.AddSingleton<IEmployeeLoginService, EmployeeLoginService>();
            services.AddSingleton<UserSettingsStore>();
            services.AddSingleton<IUpdateService, UpdateService>();
            services.AddSingleton<MainViewModel>();
        })
        .Build();

    /// <summary>
    /// The override is async void, so an exception after an await is not returned to any caller.
    /// Each mode branch switches to explicit shutdown, so its own Shutdown call is what ends the
    /// application.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var updateHelperIndex = Array.FindIndex(
            e.Args,
            static x => string.Equals(x, "--apply-self-update", StringComparison.OrdinalIgnoreCase));
        if (updateHelperIndex >= 0)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The argument after the switch goes to the helper; if the switch is last, e.g. args =
            // ["--apply-self-update"], then 0 + 1 equals Length 1 and the exit code is 2 without
            // running anything.
            Environment.ExitCode = updateHelperIndex + 1 < e.Args.Length
                ? await SelfUpdateHelper.RunAsync(e.Args[updateHelperIndex + 1])
                : 2;
            Shutdown();
            return;
        }

        if (e.Args.Any(static x => string.Equals(
            x, "--database-guardian-service", StringComparison.OrdinalIgnoreCase)))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The hash is optional: if the switch or the value after it is missing, null is passed
            // to the service host.
            var configHashIndex = Array.FindIndex(
                e.Args,
                static x => string.Equals(x, "--configuration-sha256", StringComparison.OrdinalIgnoreCase));
            var configHash = configHashIndex >= 0 && configHashIndex + 1 < e.Args.Length
                ? e.Args[configHashIndex + 1]
                : null;
            // A host failure is written to the guardian log and becomes exit code 1; Shutdown
            // still runs afterwards.
            try
            {
                await DatabaseGuardianHost.RunServiceAsync(configHash);
            }
            catch (Exception ex)
            {
                DatabaseGuardianLog.Write("守护服务主机异常退出：" + ex);
                Environment.ExitCode = 1;
            }

            Shutdown();
            return;
        }

        if (e.Args.Any(static x => string.Equals(
            x, "--database-guardian-recovery-service", StringComparison.OrdinalIgnoreCase)))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                await DatabaseGuardianRecoveryHost.RunServiceAsync();
            }
            catch (Exception ex)
            {
                DatabaseGuardianLog.Write("独立守护恢复服务主机异常退出：" + ex);
                Environment.ExitCode = 1;
            }

            Shutdown();
            return;
        }

        var recoveryHandoffIndex = Array.FindIndex(
            e.Args,
            static x => string.Equals(
                x, "--database-guardian-recovery-handoff", StringComparison.OrdinalIgnoreCase));
        if (recoveryHandoffIndex >= 0)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Needs a string and a numeric process id after the switch; e.g. [switch, X, "123"]
            // gives 0 + 2 = 2 < 3 and parses 123. A missing or non-numeric id gives exit code 2.
            Environment.ExitCode = recoveryHandoffIndex + 2 < e.Args.Length
                && int.TryParse(e.Args[recoveryHandoffIndex + 2], out var sourceProcessId)
                ? await DatabaseGuardianManager.RunInterruptedRecoveryHostHandoffAsync(
                    e.Args[recoveryHandoffIndex + 1],
                    sourceProcessId)
                : 2;
            Shutdown();
            return;
        }

        var installIndex = Array.FindIndex(
            e.Args,
            static x => string.Equals(
                x,
                "--database-guardian-install",
                StringComparison.OrdinalIgnoreCase));
        if (installIndex >= 0)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Takes one value after the switch; without it the exit code is 2.
            Environment.ExitCode = installIndex + 1 < e.Args.Length
                ? await DatabaseGuardianManager.RunElevatedInstallerAsync(
                    e.Args[installIndex + 1])
                : 2;
            Shutdown();
            return;
        }

        var systemInstallIndex = Array.FindIndex(
            e.Args,
            static x => string.Equals(
                x,
                "--database-guardian-system-install",
                StringComparison.OrdinalIgnoreCase));
        if (systemInstallIndex >= 0)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Environment.ExitCode = systemInstallIndex + 1 < e.Args.Length
                ? await DatabaseGuardianManager.RunSystemInstallerAsync(
                    e.Args[systemInstallIndex + 1])
                : 2;
            Shutdown();
            return;
        }

        var systemRecoveryIndex = Array.FindIndex(
            e.Args,
            static x => string.Equals(
                x,
                "--database-guardian-system-recovery",
                StringComparison.OrdinalIgnoreCase));
        if (systemRecoveryIndex >= 0)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Same shape as the handoff branch: a string then a process id, with exit code 2 when
            // either is missing or the id does not parse.
            Environment.ExitCode = systemRecoveryIndex + 2 < e.Args.Length
                && int.TryParse(e.Args[systemRecoveryIndex + 2], out var failedProcessId)
                ? await DatabaseGuardianManager.RunSystemRecoveryAsync(
                    e.Args[systemRecoveryIndex + 1],
                    failedProcessId)
                : 2;
            Shutdown();
            return;
        }

        // One search matches both validation switches; the matched switch stays at validateIndex
        // so the validator can tell which check was asked for.
        var validateIndex = Array.FindIndex(
            e.Args,
            static x => string.Equals(x, "--database-guardian-validate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    x,
                    "--database-guardian-validate-offline-recovery",
                    StringComparison.OrdinalIgnoreCase));
        if (validateIndex >= 0)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Environment.ExitCode = ValidateDatabaseGuardianConfiguration(e.Args, validateIndex);
            Shutdown();
            return;
        }

        // Compares full paths case-insensitively, so launching the guardian service executable
        // without one of the service switches above shows a notice and exits instead of opening
        // the main window.
        if (string.Equals(
            Path.GetFullPath(Environment.ProcessPath ?? string.Empty),
            Path.GetFullPath(DatabaseGuardianRuntimePaths.ServiceExecutablePath),
            StringComparison.OrdinalIgnoreCase))
        {
            System.Windows.MessageBox.Show(
                "这是melbelor的数据库守护服务程序，请从工具箱的“数据库维护”中管理。",
                "数据库守护",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        var startupConfirmationPath = default(string);
        var startupConfirmationNonce = default(string);
        var startupConfirmationIndex = Array.FindIndex(
            e.Args,
            static x => string.Equals(x, "--confirm-self-update-startup", StringComparison.OrdinalIgnoreCase));
        // A startup confirmation needs both a path and a nonce after the switch; with fewer, the
        // app exits without showing a window. Both values are kept until the main window has
        // loaded.
        if (startupConfirmationIndex >= 0)
        {
            if (startupConfirmationIndex + 2 >= e.Args.Length)
            {
                Shutdown();
                return;
            }

            startupConfirmationPath = e.Args[startupConfirmationIndex + 1];
            startupConfirmationNonce = e.Args[startupConfirmationIndex + 2];
        }

        // Registered class-wide with handledEventsToo, so the throttle also sees clicks that
        // earlier handlers already marked handled; class handlers run before instance handlers, so
        // setting Handled keeps ordinary Click handlers from running.
        EventManager.RegisterClassHandler(
            typeof(ButtonBase),
            ButtonBase.ClickEvent,
            new RoutedEventHandler(BlockRapidRepeatedButtonClick),
            handledEventsToo: true);

        // Writes the exception to the connection log and marks it handled so the app keeps
        // running. A failure while writing the log is swallowed so the handler itself cannot
        // throw.
        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                var diagnosticPath = MainViewModel.ConnectionLogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(diagnosticPath)!);
                File.AppendAllText(
                    diagnosticPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] 阶段=界面未处理异常（程序已拦截）\r\n"
                    + $"完整异常={args.Exception}\r\n"
                    + $"{new string('-', 80)}\r\n");
            }
            catch
            {
            }

            args.Handled = true;
            System.Windows.MessageBox.Show(
                $"某个附加功能发生错误，程序已自动拦截，不会退出。\n\n诊断日志：{MainViewModel.ConnectionLogPath}",
                "功能加载异常",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        };

        // The backup agent runs without the single-instance check or the host; an exception from
        // the agent is appended to a log under the common application data folder before shutdown.
        if (e.Args.Any(static x => string.Equals(
            x, "--database-backup-agent", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                await DatabaseMaintenanceService.RunAgentAsync();
            }
            catch (Exception ex)
            {
                // Errors while logging are swallowed so this branch still reaches Shutdown.
                try
                {
                    var errorLog = Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.CommonApplicationData),
                        "EvveVik",
                        "backup-agent-error.log");
                    Directory.CreateDirectory(Path.GetDirectoryName(errorLog)!);
                    await File.AppendAllTextAsync(
                        errorLog,
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\r\n");
                }
                catch
                {
                }
            }
            Shutdown();
            return;
        }

        // If another instance holds the claim, it is asked to bring its window forward within 3
        // seconds; if that succeeds this launch exits quietly.
        if (!_singleInstance.TryBecomePrimary())
        {
            if (await SingleInstanceCoordinator.TryActivateExistingAsync(
                TimeSpan.FromSeconds(3)))
            {
                Shutdown();
                return;
            }

            var result = System.Windows.MessageBox.Show(
                "以前运行的melbelor没有响应。\n\n是否结束以前的程序并重新启动？",
                "程序已经运行",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // Continues only if the user chose Yes and the earlier process was ended; otherwise
            // this launch exits.
            if (result != MessageBoxResult.Yes || !SingleInstanceCoordinator.TerminateExistingInstance())
            {
                Shutdown();
                return;
            }

            // Waits 500 ms for the ended process to release its claim, then retries once; a second
            // failure shows an error and exits.
            await Task.Delay(500);
            if (!_singleInstance.TryBecomePrimary())
            {
                System.Windows.MessageBox.Show(
                    "以前的程序仍未退出，请稍后再试。",
                    "无法重新启动",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown();
                return;
            }
        }

        // Started only after the single-instance check, so a duplicate launch never starts hosted
        // services.
        await _host.StartAsync();

        var viewModel = _host.Services.GetRequiredService<MainViewModel>();
        // Also stored as an application resource, so XAML resource lookups reach the same
        // singleton instance the window is bound to.
        Resources["MainViewModel"] = viewModel;
        var window = new MainWindow { DataContext = viewModel };
        MainWindow = window;
        // The confirmation is written on the first Loaded event, so it is recorded only once the
        // window has appeared. The handler detaches itself so it runs once, and any write failure
        // is ignored.
        if (startupConfirmationPath is not null && startupConfirmationNonce is not null)
        {
            // Declared as null first so the lambda can refer to itself when unsubscribing.
            RoutedEventHandler? loadedHandler = null;
            loadedHandler = (_, _) =>
            {
                window.Loaded -= loadedHandler;
                try
                {
                    SelfUpdateHelper.WriteStartupConfirmation(
                        startupConfirmationPath,
                        startupConfirmationNonce);
                }
                catch (Exception)
                {
                }
            };
            window.Loaded += loadedHandler;
        }
        window.Show();
        // Not awaited, so startup does not wait for shortcut creation or see its failures.
        _ = Task.Run(CreateDesktopShortcut);
        // The restore goes through Dispatcher.BeginInvoke so the window is touched on its own
        // thread, whichever thread the server uses for the callback.
        _singleInstance.StartActivationServer(() =>
            Dispatcher.BeginInvoke(() => window.RestoreFromExternalLaunch()));
    }

    /// <summary>
    /// Lets a click through and swallows any further click on the same button within
    /// ButtonClickGuardTicks of the last accepted one. Only accepted clicks move the timestamp, so
    /// clicks at 0, 0.3, 0.6 and 0.9 s let through those at 0 s and 0.9 s, since 0.9 - 0 is at
    /// least 0.75.
    /// </summary>
    private static void BlockRapidRepeatedButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not ButtonBase button)
        {
            return;
        }

        var state = ButtonClickStates.GetOrCreateValue(button);
        var timestamp = Stopwatch.GetTimestamp();
        // Locking on the per-button state makes the compare and the update a single step.
        lock (state)
        {
            if (timestamp - state.LastTimestamp < ButtonClickGuardTicks)
            {
                e.Handled = true;
                return;
            }

            state.LastTimestamp = timestamp;
        }
    }

    // Runs on a dedicated background STA thread for the COM shortcut API.
    // An existing shortcut is not overwritten.
    private static void CreateDesktopShortcut()
    {
        // All COM objects are created, used and released inside this thread.
        var thread = new Thread(() =>
        {
            object? shell = null;
            try
            {
                // If the ProgID is not registered, nothing is created and the thread ends quietly.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType is null)
                {
                    return;
                }

                shell = Activator.CreateInstance(shellType);
                dynamic shellObject = shell!;
                // The desktop and Start menu Programs paths are checked separately, so an existing
                // shortcut in one place does not stop the other from being created.
                foreach (var path in new[]
                {
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        "melbelor.lnk"),
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                        "Programs",
                        "melbelor.lnk"),
                })
                {
                    if (!File.Exists(path))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        object? rawShortcut = null;
                        try
                        {
                            rawShortcut = shellObject.CreateShortcut(path);
                            dynamic shortcut = rawShortcut!;
                            shortcut.TargetPath = Environment.ProcessPath;
                            shortcut.WorkingDirectory = AppContext.BaseDirectory;
                            // Uses icon index 0 of the running executable.
                            shortcut.IconLocation = Environment.ProcessPath + ",0";
                            shortcut.Description = "melbelor";
                            shortcut.Save();
                        }
                        finally
                        {
                            // The shortcut object is released in its own finally, so a failed Save
                            // still releases it before the exception reaches the outer catch.
                            try
                            {
                                if (rawShortcut is not null)
                                {
                                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(rawShortcut);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // The shell object is released whether the loop finished or failed; release errors
                // are ignored.
                try
                {
                    if (shell is not null)
                    {
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                    }
                }
                catch
                {
                }
            }
        })
        {
            IsBackground = true,
            Name = "创建桌面和开始菜单快捷方式",
        };
        // Apartment state must be set before Start; it cannot be changed once the thread is
        // running.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Returns a process exit code: 0 valid, 2 missing path argument or file, 3 JSON that
    /// deserializes to null, 4 enabled with no watch directories, 5 enabled with a watch directory
    /// that does not exist, 6 any exception, including failures thrown by the validation calls.
    /// </summary>
    private static int ValidateDatabaseGuardianConfiguration(string[] arguments, int optionIndex)
    {
        try
        {
            if (optionIndex + 1 >= arguments.Length
                || !File.Exists(arguments[optionIndex + 1]))
            {
                return 2;
            }

            var rawConfiguration = File.ReadAllText(arguments[optionIndex + 1]);
            var configuration = JsonSerializer.Deserialize<DatabaseGuardianConfiguration>(
                rawConfiguration,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (configuration is null)
            {
                return 3;
            }

            if (string.Equals(
                arguments[optionIndex],
                "--database-guardian-validate-offline-recovery",
                StringComparison.OrdinalIgnoreCase))
            {
                // Offline-recovery validation yields 0 unless ValidateOfflineRollbackConfiguration
                // throws, which the catch turns into 6.
                DatabaseGuardianOfflineRecoveryPolicy
                    .ValidateOfflineRollbackConfiguration(configuration);
                return 0;
            }

            // The normalized result replaces the parsed one, so the directory checks below run on
            // normalized values.
            configuration = BackupFileGuardianEngine.NormalizeAndValidate(configuration);
            if (configuration.Enabled && configuration.WatchDirectories.Length == 0)
            {
                return 4;
            }

            if (configuration.Enabled
                && configuration.WatchDirectories.Any(path => !Directory.Exists(path)))
            {
                return 5;
            }

            return 0;
        }
        catch
        {
            return 6;
        }
    }

    /// <summary>
    /// Resumes guardian protection first, then releases the single-instance claim, then stops and
    /// disposes the host.
    /// </summary>
    protected override async void OnExit(ExitEventArgs e)
    {
        DatabaseGuardianPauseClient.ResumeProtection();
        _singleInstance.Dispose();
        await _host.StopAsync();
        _host.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// A reference type so it can be a ConditionalWeakTable value and a lock target; LastTimestamp
    /// is read and written only under that lock.
    /// </summary>
    private sealed class ButtonClickState
    {
        public long LastTimestamp;
    }
}
