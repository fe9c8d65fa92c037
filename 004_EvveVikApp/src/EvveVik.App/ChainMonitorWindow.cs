/*
 * Defines immutable row records for a chain-transfer monitor, each turning stored codes into
 * display text, plus a window showing the app version and any pending update's release notes. The
 * window reads its owner's MainViewModel during Loaded, so Owner must be set before it loads.
 */
using System.Windows;

namespace EvveVik.App;

public sealed record ChainItemRow(
    string Code,
    string Name,
    string Direction,
    bool Enabled)
{
    /// <summary>
    /// Enabled items get a filled dot and disabled ones a hollow dot before the name.
    /// </summary>
    public string DisplayName => (Enabled ? "●" : "○") + " " + Name;
}

public sealed record ChainQueueRow(
    string BatchNo,
    string Direction,
    string ItemName,
    string SourceStore,
    string TargetStore,
    int RecordCount,
    string Status,
    int RetryCount,
    string ErrorMessage)
{
    /// <summary>
    /// Any value other than "Down", including null, shows as branch→headquarters.
    /// </summary>
    public string DirectionText => Direction == "Down" ? "总部→分店" : "分店→总部";

    /// <summary>
    /// Unrecognised status codes fall through and show unchanged.
    /// </summary>
    public string StatusText => Status switch
    {
        "Pending" => "等待传输",
        "Sending" => "正在传输",
        "WaitingReceipt" => "等待确认",
        "Success" => "传输成功",
        "Retry" => "等待重试",
        "Failed" => "失败",
        _ => Status
    };
}

public sealed record ChainDifferenceRow(
    string CheckedAt,
    string ItemName,
    string SourceStore,
    string TargetStore,
    string DifferenceType,
    string BusinessKey,
    string Status)
{
    /// <summary>
    /// Only "Pending" is translated; other statuses appear as stored.
    /// </summary>
    public string StatusText => Status == "Pending" ? "待处理" : Status;
}

public sealed record ChainLogRow(
    string CreatedAt,
    string Level,
    string Operation,
    string Message,
    string Employee);

public partial class ChangeLogWindow : Window
{
    public ChangeLogWindow()
    {
        InitializeComponent();
        // 更新日志来自主窗口视图模型检查到的新版本说明（UpdateManifest.ReleaseNotes）
        Loaded += (_, _) =>
        {
            // A missing owner or a different DataContext type leaves update null, which shows the
            // no-new-version text.
            var update = (Owner?.DataContext as ViewModels.MainViewModel)?.AvailableUpdate;
            LogText.Text = $"当前版本：{typeof(ChangeLogWindow).Assembly.GetName().Version?.ToString(3)}\n\n" +
                (update is null ? "尚未发现新版本。" : $"新版本 {update.Version}：\n{update.ReleaseNotes}");
        };
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
