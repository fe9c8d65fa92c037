/*
 * Holds the window's static settings: per-user paths under the local application data folder, one
 * shared HTTP client for downloads, and small record types the rest of this partial class uses.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using EvveVik.App.ViewModels;

namespace EvveVik.App;

public partial class MainWindow : Window
{
    private static readonly string ProcessStatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveVik", "已启动进程.json");
    /// <summary>
    /// One static client serves every download, and its five-minute timeout bounds each request.
    /// </summary>
    private static readonly HttpClient RemoteDownloadClient = new() { Timeout = TimeSpan.FromMinutes(5) };
    private static readonly string FloatingPositionsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveVik", "悬浮位置.json");
    /// <summary>
    /// Unlike the other two paths, this one sits outside the EvveVik folder.
    /// </summary>
    private static readonly string RemoteToolPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "melbelor", "远程", "新创远程.exe");

    public sealed record ImportProductSuggestion(string Display, string Barcode, PackagingProduct Local, PlatformProductDetail Shared);

    private readonly record struct ScreenPoint(int X, int Y);

    private sealed partial record SavedProcessInfo(int Id, DateTime StartedUtc, string Path);
}
