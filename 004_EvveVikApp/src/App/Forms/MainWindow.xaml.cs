/*
 * Runs the main window's software launcher tiles. It reads a shortcut's target, working directory
 * and arguments through the WScript.Shell COM object on a short-lived STA thread, with a timeout.
 * It also handles tile clicks, hover, delete and the two generate-default buttons. A tile drag is
 * split across MouseDown, MouseMove and MouseUp, which share the dragged item, start point, drop
 * target, insert side and flags in window fields. MouseUp either launches the item or moves it in
 * the view model's collection and then saves the order after a 600 ms debounce.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace EvveVik.App;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Never fails for a bad or slow shortcut: an error on the reader thread or a timeout both
    /// return the shortcut path as target, its folder as working directory and empty arguments.
    /// </summary>
    private static async System.Threading.Tasks.Task<(string Target, string WorkingDirectory, string Arguments)> ResolveShortcutWithTimeoutAsync(
        string shortcutPath,
        TimeSpan timeout)
    {
        // RunContinuationsAsynchronously stops the awaiting code from resuming on the STA reader
        // thread when TrySetResult is called from there.
        var completion = new System.Threading.Tasks.TaskCompletionSource<(string Target, string WorkingDirectory, string Arguments)>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        // A dedicated thread lets the COM calls run in a single-threaded apartment; the apartment
        // is set before Start below, and the thread ends after one read.
        var thread = new System.Threading.Thread(() =>
        {
            object? shell = null;
            object? shortcut = null;
            try
            {
                // The type is bound late through its ProgID and InvokeMember, so a missing
                // registration throws here and falls into the catch fallback.
                var shellType = Type.GetTypeFromProgID("WScript.Shell")
                    ?? throw new InvalidOperationException();
                shell = Activator.CreateInstance(shellType)!;
                shortcut = shell.GetType().InvokeMember(
                    "CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    shell,
                    new object[] { shortcutPath });
                var target = Convert.ToString(shortcut!.GetType().InvokeMember(
                    "TargetPath",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    shortcut,
                    Array.Empty<object?>()));
                var workingDirectory = Convert.ToString(shortcut.GetType().InvokeMember(
                    "WorkingDirectory",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    shortcut,
                    Array.Empty<object?>()));
                var arguments = Convert.ToString(shortcut.GetType().InvokeMember(
                    "Arguments",
                    System.Reflection.BindingFlags.GetProperty,
                    null,
                    shortcut,
                    Array.Empty<object?>()));
                // An empty or whitespace TargetPath falls back to the shortcut path itself, so the
                // caller always gets something to launch.
                completion.TrySetResult((
                    string.IsNullOrWhiteSpace(target) ? shortcutPath : target,
                    workingDirectory ?? "",
                    arguments ?? ""));
            }
            catch
            {
                // TrySetResult cannot throw if a result was already set, and this fallback matches
                // what the caller returns on timeout.
                completion.TrySetResult((shortcutPath, Path.GetDirectoryName(shortcutPath) ?? "", ""));
            }
            finally
            {
                try
                {
                    // Final release frees the runtime callable wrappers on this thread right away
                    // instead of waiting for finalization.
                    if (shortcut is not null) Marshal.FinalReleaseComObject(shortcut);
                    if (shell is not null) Marshal.FinalReleaseComObject(shell);
                }
                catch
                {
                    // 释放失败只影响临时读取线程，不能阻塞管理端继续打开。
                }
            }
        })
        {
            // A background thread that is still stuck in COM after a timeout does not keep the
            // process alive.
            IsBackground = true,
            Name = "读取佳为快捷方式"
        };
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();

        // Whichever task finishes first wins; on timeout the reader thread keeps running and any
        // later result it sets is ignored.
        var finished = await System.Threading.Tasks.Task.WhenAny(
            completion.Task,
            System.Threading.Tasks.Task.Delay(timeout));
        return finished == completion.Task
            ? await completion.Task
            : (shortcutPath, Path.GetDirectoryName(shortcutPath) ?? "", "");
    }

    private async void DeleteSoftwareLauncher_Click(object sender, RoutedEventArgs e)
    {
        // Acts on the grid selection, which tile hover and tile clicks keep pointing at the tile
        // last touched.
        if (DataContext is not EvveVik.App.ViewModels.MainViewModel vm ||
            SoftwareLaunchersGrid.SelectedItem is not EvveVik.App.ViewModels.SoftwareLauncher item)
        {
            return;
        }

        if (System.Windows.MessageBox.Show($"确定删除“{item.DisplayName}”吗？", "确认删除", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await vm.DeleteSoftwareLauncherAsync(item);
            // Sync is reconfigured only after the delete succeeds; an error from either step is
            // shown, because an async void handler has no caller to catch it.
            await _labelProgramSync.ConfigureAsync(vm);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "删除失败");
        }
    }

    /// <summary>
    /// 处理工作区Show桌面快捷方式图标的单击启动。
    /// </summary>
    private async void SoftwareLauncherTile_Click(object sender, RoutedEventArgs e)
    {
        if (_softwareDragCompleted)
        {
            // 拖动排序结束后 WPF 仍会触发一次 Click；这一次只用于消费拖动状态，不能误触发打开。
            _softwareDragCompleted = false;
            return;
        }

        if (DataContext is not EvveVik.App.ViewModels.MainViewModel vm ||
            sender is not System.Windows.Controls.Button { Tag: EvveVik.App.ViewModels.SoftwareLauncher item })
        {
            return;
        }

        // Selecting first keeps the grid selection on the launched tile, so the Open and Delete
        // commands act on it.
        SoftwareLaunchersGrid.SelectedItem = item;
        await LaunchSoftwareAsync(vm, item);
    }

    private void SoftwareLauncherTile_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (sender is System.Windows.FrameworkElement { Tag: EvveVik.App.ViewModels.SoftwareLauncher item })
            SoftwareLaunchersGrid.SelectedItem = item;
    }
    /// <summary>
    /// 处理标签程序占位卡片点击，生成桌面默认快捷方式并直接打开。
    /// </summary>
    private async void GenerateDefaultLabel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not EvveVik.App.ViewModels.MainViewModel vm) return;
        // Disabling the sender stops a second install from starting during the awaits; finally
        // re-enables it on success or failure.
        if (sender is System.Windows.Controls.Button button) button.IsEnabled = false;
        try
        {
            var tool = new ExternalToolPackageService();
            await tool.InstallLabelAsync();
            // The steps run in sequence, and the first exception skips the rest and shows its
            // message instead of the success box.
            await LabelProgramSyncService.EnsureCurrentUdlAsync(LabelProgramSyncService.DefaultRoot, vm, System.Threading.CancellationToken.None);
            await vm.GenerateDefaultLabelLauncherAsync();
            await _labelProgramSync.ConfigureAsync(vm);
            System.Windows.MessageBox.Show("标签程序已从官网下载安装并生成快捷入口。目录内已有文件未被覆盖。", "生成完成");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "无法生成标签", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        finally
        {
            if (sender is System.Windows.Controls.Button evt) evt.IsEnabled = true;
        }
    }

    /// <summary>
    /// 处理电子秤数据同步程序缺失时生成的桌面入口。
    /// </summary>
    private async void GenerateDefaultScale_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not EvveVik.App.ViewModels.MainViewModel vm) return;
        if (sender is System.Windows.Controls.Button button) button.IsEnabled = false;
        try
        {
            var tool = new ExternalToolPackageService();
            await tool.InstallScaleAsync();
            // Unlike the label path, no UDL check or sync reconfiguration follows the install.
            await vm.GenerateDefaultScaleLauncherAsync();
            System.Windows.MessageBox.Show("电子秤数据同步程序已从官网下载安装并生成快捷入口。目录内已有文件未被覆盖。", "生成完成");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "无法生成传秤", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        finally
        {
            if (sender is System.Windows.Controls.Button evt) evt.IsEnabled = true;
        }
    }

    /// <summary>
    /// 记录工作区Show桌面快捷方式图标拖动的起点。
    /// </summary>
    private void SoftwareLauncherTile_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The start point is taken relative to the grid, so MouseMove compares points in the same
        // space.
        _softwareDragStart = e.GetPosition(SoftwareLaunchersGrid);
        _draggedSoftware = (sender as System.Windows.FrameworkElement)?.Tag as EvveVik.App.ViewModels.SoftwareLauncher;
        // Both flags are reset for a new gesture; a stale completed flag would swallow this tile's
        // next Click.
        _softwareDragCompleted = false;
        _softwareOrderChanged = false;
        if (_draggedSoftware is not null &&
            sender is System.Windows.Controls.Button button)
        {
            // Capture keeps MouseMove and MouseUp coming to this button even when the pointer
            // leaves it during the drag.
            System.Windows.Input.Mouse.Capture(button);
        }
    }

    /// <summary>
    /// 根据工作区Show桌面快捷方式图标拖动位置重新排列集合。
    /// </summary>
    private void SoftwareLauncherTile_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed ||
            _draggedSoftware is null)
            return;
        var point = e.GetPosition(SoftwareLaunchersGrid);
        // While the pointer stays under the system drag distance on both axes, the press still
        // counts as a click and the order flag stays false.
        if (Math.Abs(point.X - _softwareDragStart.X) < System.Windows.SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(point.Y - _softwareDragStart.Y) < System.Windows.SystemParameters.MinimumVerticalDragDistance)
            return;

        _softwareOrderChanged = true;
        // Hit-testing the grid at the pointer finds the tile under it, not the captured button.
        var element = SoftwareLaunchersGrid.InputHitTest(point) as System.Windows.DependencyObject;
        _softwareDropTarget = GetSoftwareLauncherFromElement(element);
        if (_softwareDropTarget is null)
        {
            // Over no tile the indicator hides, and the null target makes MouseUp move the item to
            // the end.
            SoftwareDropIndicator.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        if (SoftwareLaunchersGrid.ItemContainerGenerator.ContainerFromItem(_softwareDropTarget) is not System.Windows.Controls.ListBoxItem container) return;
        var itemPoint = e.GetPosition(container);
        // The right half of a tile means insert after it; the left half means insert before it.
        _softwareInsertAfter = itemPoint.X >= container.ActualWidth / 2;
        // The indicator sits at the tile's right edge when inserting after and at its left edge
        // otherwise, translated into the indicator layer's coordinates.
        var target = container.TranslatePoint(new System.Windows.Point(_softwareInsertAfter ? container.ActualWidth : 0, 0), SoftwareDropIndicatorLayer);
        System.Windows.Controls.Canvas.SetLeft(SoftwareDropIndicator, target.X - (_softwareInsertAfter ? 1 : 2));
        System.Windows.Controls.Canvas.SetTop(SoftwareDropIndicator, target.Y);
        SoftwareDropIndicator.Height = Math.Max(40, container.ActualHeight);
        SoftwareDropIndicator.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// 完成图标拖动；未移动时按单击打开。
    /// </summary>
    private async void SoftwareLauncherTile_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is not EvveVik.App.ViewModels.MainViewModel vm ||
            _draggedSoftware is null)
            return;
        var item = _draggedSoftware;
        System.Windows.Input.Mouse.Capture(null);
        // With no drag past the threshold, the release counts as a click: it launches the item and
        // sets the completed flag so the Click that follows is ignored.
        if (!_softwareOrderChanged)
        {
            _draggedSoftware = null;
            SoftwareDropIndicator.Visibility = System.Windows.Visibility.Collapsed;
            _softwareDragCompleted = true;
            e.Handled = true;
            SoftwareLaunchersGrid.SelectedItem = item;
            await LaunchSoftwareAsync(vm, item);
            return;
        }
        var target = _softwareDropTarget;
        var offset = vm.SoftwareLaunchers.IndexOf(item);
        // With no drop target, the target index is Count, which places the item last.
        var targetIndex = target is null ? vm.SoftwareLaunchers.Count : vm.SoftwareLaunchers.IndexOf(target) + (_softwareInsertAfter ? 1 : 0);
        // Taking the item out first shifts later indexes down by one. With A,B,C,D, dropping A
        // after C gives targetIndex 3 and newIndex 2, so the order becomes B,C,A,D. Dropping D
        // before B gives newIndex 1, so the order becomes A,D,B,C.
        var newIndex = offset < targetIndex ? targetIndex - 1 : targetIndex;
        // The clamp keeps the end-of-list case inside Move's range; an offset of -1 (item no
        // longer in the list) is skipped by the check below.
        newIndex = Math.Clamp(newIndex, 0, Math.Max(0, vm.SoftwareLaunchers.Count - 1));
        if (offset >= 0 && newIndex >= 0 && offset != newIndex)
            vm.SoftwareLaunchers.Move(offset, newIndex);
        _softwareDragCompleted = true;
        _draggedSoftware = null;
        _softwareDropTarget = null;
        SoftwareDropIndicator.Visibility = System.Windows.Visibility.Collapsed;
        e.Handled = true;
        // Cancelling the previous token restarts the 600 ms wait, so a quick series of drops leads
        // to one save with the final order.
        _softwareOrderSaveDelay?.Cancel();
        _softwareOrderSaveDelay?.Dispose();
        _softwareOrderSaveDelay = new System.Threading.CancellationTokenSource();
        var saveDelay = _softwareOrderSaveDelay;
        try
        {
            await Task.Delay(600, saveDelay.Token);
            // The same token is passed to the save, so a newer drop can also signal cancellation
            // to a save already running.
            await vm.SaveSoftwareLauncherOrderAsync(saveDelay.Token);
        }
        catch (OperationCanceledException)
        {
            // 用户继续拖动或短时间内再次改动；只保留内存顺序，等最后一次停止操作后保存。
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"图标位置保存失败：{ex.Message}", "保存失败",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private EvveVik.App.ViewModels.SoftwareLauncher? GetSoftwareLauncherFromElement(System.Windows.DependencyObject? element)
    {
        if (element is null) return null;
        // ContainerFromElement walks up from the hit element to the ListBoxItem that owns it;
        // anything outside a tile yields null.
        if (System.Windows.Controls.ItemsControl.ContainerFromElement(SoftwareLaunchersGrid, element) is not System.Windows.Controls.ListBoxItem item) return null;
        return item.DataContext as EvveVik.App.ViewModels.SoftwareLauncher;
    }
    private async void OpenSoftwareLauncher_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not EvveVik.App.ViewModels.MainViewModel vm ||
            SoftwareLaunchersGrid.SelectedItem is not EvveVik.App.ViewModels.SoftwareLauncher item)
        {
            return;
        }

        // Opens the selected launcher through the same call that tile clicks use.
        await LaunchSoftwareAsync(vm, item);
    }
}
