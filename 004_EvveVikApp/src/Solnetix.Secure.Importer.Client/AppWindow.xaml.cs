/*
 * A code-built modal WPF dialog that edits one launcher entry for an external program: display
 * name, executable path, working directory, a store number passed as a start argument, optional
 * auto-login credentials and a wait after start-up. The constructor fills the fields from an
 * existing SoftwareLauncher, or for a new entry from a dropped path and detected values, then lays
 * out the controls. The caller reads the result through the public properties once the dialog
 * returns true. A local function keeps the credential fields enabled only while auto-login is
 * wanted.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EvveVik.App.ViewModels;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
namespace EvveVik.App;

internal sealed class SoftwareLauncherEditWindow : Window
{
    private readonly TextBox _name;
    private readonly TextBox _path;
    private readonly TextBox _workingDirectory;
    private readonly TextBox _store;
    private readonly CheckBox _useStoreArgument;
    private readonly CheckBox _skipAutoLogin;
    private readonly TextBox _employee;
    private readonly PasswordBox _password;
    private readonly TextBox _wait;

    public string LauncherName => _name.Text;
    public string TargetPath => _path.Text;
    public string WorkingDirectory => _workingDirectory.Text;
    /// <summary>
    /// Parses the trimmed text and clamps negatives to 0, so " 4001001 " gives 4001001 while "-5"
    /// or "abc" give 0; the save check treats 0 as invalid.
    /// </summary>
    public int StoreNumber => int.TryParse(_store.Text.Trim(), out var value) ? Math.Max(0, value) : 0;
    public bool UseStoreArgument => _useStoreArgument.IsChecked == true;
    /// <summary>
    /// Inverted from the skip box, so an unchecked or indeterminate box both mean auto-login.
    /// </summary>
    public bool AutoLogin => _skipAutoLogin.IsChecked != true;
    public string LoginEmployee => _employee.Text;
    public string LoginPassword => _password.Password;
    /// <summary>
    /// Falls back to 1500 only when parsing fails; negative numbers are returned unchanged.
    /// </summary>
    public int WaitMilliseconds => int.TryParse(_wait.Text, out var value) ? value : 1500;

    /// <summary>
    /// A null item means a new entry; the drop-related arguments are only used in that case.
    /// </summary>
    public SoftwareLauncherEditWindow(SoftwareLauncher? item, string currentEmployee, IReadOnlyList<int> stores,
        int currentStore, bool droppedShortcut, string? droppedPath = null, string? detectedWorkingDirectory = null,
        string? suggestedName = null, string? detectedArgument = null)
    {
        Title = item is null ? "新增佳为软件快捷登录" : "修改佳为软件快捷登录";
        Width = 560;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        _name = new TextBox();
        _path = new TextBox();
        _workingDirectory = new TextBox();
        _store = new TextBox();
        _useStoreArgument = new CheckBox
        {
            Content = "启动时加入上面手工输入的位置店号",
            Margin = new Thickness(0, 8, 0, 0)
        };
        _skipAutoLogin = new CheckBox
        {
            Content = "不输入工号和密码（只打开程序）",
            Margin = new Thickness(0, 12, 0, 0),
            IsChecked = false
        };
        _employee = new TextBox();
        _password = new PasswordBox();
        _wait = new TextBox { Text = "1500" };

        if (item is not null)
        {
            // The password box is never filled from the item, which is why the label for an
            // existing entry says a blank password keeps the old setting.
            _name.Text = item.DisplayName;
            _path.Text = item.TargetPath;
            _workingDirectory.Text = item.WorkingDirectory;
            _store.Text = item.StoreNumber.ToString();
            _useStoreArgument.IsChecked = item.UseStoreArgument;
            _skipAutoLogin.IsChecked = !item.AutoLogin;
            _employee.Text = item.EmployeeNumber;
            _wait.Text = item.WaitMilliseconds.ToString();
        }
        else
        {
            SetDroppedPath(droppedPath, detectedWorkingDirectory, suggestedName);
            _employee.Text = "";
            // Surrounding spaces and quotes are stripped, so "\"4001001\"" becomes 4001001.
            // Anything that is not a positive integer falls back to currentStore, raised to at
            // least 1, so a currentStore of 0 shows 1.
            var remembered = (detectedArgument ?? "").Trim().Trim('"');
            _store.Text = int.TryParse(remembered, out var rememberedStoreNumber) && rememberedStoreNumber > 0
                ? rememberedStoreNumber.ToString()
                : Math.Max(1, currentStore).ToString();
            // Pre-checked only for a dropped shortcut that carried a non-blank argument, even if
            // that argument was not numeric.
            _useStoreArgument.IsChecked = droppedShortcut && !string.IsNullOrWhiteSpace(remembered);
        }

        var panel = new StackPanel { Margin = new Thickness(30) };
        panel.Children.Add(new TextBlock { Text = "软件名称" });
        panel.Children.Add(_name);
        panel.Children.Add(Label("程序路径（例如 D:\\jwpos\\jv800.exe）"));
        panel.Children.Add(_path);
        panel.Children.Add(Label("启动目录（例如 D:\\JwForAll）"));
        panel.Children.Add(_workingDirectory);
        panel.Children.Add(Label("位置店号/启动参数（手工输入，例如 4001001）"));
        panel.Children.Add(_store);
        panel.Children.Add(_useStoreArgument);
        panel.Children.Add(_skipAutoLogin);
        panel.Children.Add(Label("登录工号（留空使用本程序当前工号）"));
        panel.Children.Add(_employee);
        var useCurrent = new Button
        {
            Content = "使用当前程序登录工号",
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        // Copies the employee number passed in at construction, not a live value.
        useCurrent.Click += (_, _) => _employee.Text = currentEmployee;
        panel.Children.Add(useCurrent);
        panel.Children.Add(Label(item is null ? "登录密码（留空使用本程序当前密码）" : "登录密码（留空保留原设置；未设置则使用当前密码）"));
        panel.Children.Add(_password);
        panel.Children.Add(Label("启动后等待毫秒（建议 1500）"));
        panel.Children.Add(_wait);

        // Also disables the wait box and the copy button, because both only matter for auto-login.
        void UpdateAutoLoginControls()
        {
            var enabled = _skipAutoLogin.IsChecked != true;
            _employee.IsEnabled = enabled;
            _password.IsEnabled = enabled;
            _wait.IsEnabled = enabled;
            useCurrent.IsEnabled = enabled;
        }

        _skipAutoLogin.Checked += (_, _) => UpdateAutoLoginControls();
        _skipAutoLogin.Unchecked += (_, _) => UpdateAutoLoginControls();
        // Called once here so the initial state matches the checkbox value loaded from the item.
        UpdateAutoLoginControls();

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 24, 0, 0) };
        var save = new Button { Content = "保存", Width = 100, Height = 36, IsDefault = true };
        save.Click += (_, _) =>
        {
            // The store number is only required when it will be passed as an argument; otherwise 0
            // is accepted.
            if (_useStoreArgument.IsChecked == true && StoreNumber <= 0)
            {
                MessageBox.Show("请输入有效的位置店号/启动参数，例如 4001001。", "资料不完整",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                _store.Focus();
                _store.SelectAll();
                return;
            }
            // Only a successful save sets true; the Cancel button relies on IsCancel for a false
            // result.
            DialogResult = true;
            Close();
        };
        var cancel = new Button { Content = "取消", Width = 100, Height = 36, Margin = new Thickness(10, 0, 0, 0), IsCancel = true };
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        Content = panel;
    }

    /// <summary>
    /// A blank path leaves the fields untouched. For D:\jwpos\jv800.exe with nothing detected, the
    /// name becomes jv800 and the working directory becomes D:\jwpos.
    /// </summary>
    private void SetDroppedPath(string? path, string? detectedWorkingDirectory, string? suggestedName)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        _name.Text = string.IsNullOrWhiteSpace(suggestedName)
            ? System.IO.Path.GetFileNameWithoutExtension(path)
            : suggestedName;
        _path.Text = path;
        _workingDirectory.Text = string.IsNullOrWhiteSpace(detectedWorkingDirectory)
            ? (System.IO.Path.GetDirectoryName(path) ?? "")
            : detectedWorkingDirectory;
    }

    /// <summary>
    /// Gives every caption the same top and bottom spacing.
    /// </summary>
    private static TextBlock Label(string text) =>
        new() { Text = text, Margin = new Thickness(0, 13, 0, 5) };
}
