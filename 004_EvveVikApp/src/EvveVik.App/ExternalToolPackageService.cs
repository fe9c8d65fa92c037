using System.IO.Compression;
using EvveVik.Application.DatabaseGuardian;

namespace EvveVik.App;

/// <summary>
/// 外部工具（标签打印、电子秤数据同步）的安装目录，以及从官网下载安装包、解压到安装目录。
/// 解压时目录内已有的文件一律不覆盖（门店可能改过配置或模板）。
/// </summary>
internal sealed class ExternalToolPackageService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>标签打印程序（Print.exe）所在目录。</summary>
    public static string LabelRoot => @"D:\JwForAll\标签打印";

    /// <summary>电子秤数据同步程序（ScaleManageServer.exe）所在目录。</summary>
    public static string ScaleRoot => @"D:\JwForAll\电子秤数据同步";

    /// <summary>官网外部工具安装包地址（与程序更新同一官网目录）。</summary>
    internal static readonly Uri LabelPackageUri = new(new Uri(DatabaseGuardianOfficialReleasePolicy.UpdateBaseUrl), "tools/label.zip");

    internal static readonly Uri ScalePackageUri = new(new Uri(DatabaseGuardianOfficialReleasePolicy.UpdateBaseUrl), "tools/scale.zip");

    public Task<int> InstallLabelAsync(CancellationToken cancellationToken = default) =>
        InstallAsync(LabelPackageUri, LabelRoot, cancellationToken);

    public Task<int> InstallScaleAsync(CancellationToken cancellationToken = default) =>
        InstallAsync(ScalePackageUri, ScaleRoot, cancellationToken);

    private static async Task<int> InstallAsync(Uri packageUri, string root, CancellationToken cancellationToken)
    {
        var temporary = Path.Combine(Path.GetTempPath(), "EvveVik", Guid.NewGuid().ToString("N") + ".zip");
        Directory.CreateDirectory(Path.GetDirectoryName(temporary)!);
        try
        {
            using (var response = await Http.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var target = File.Create(temporary);
                await source.CopyToAsync(target, cancellationToken);
            }
            return ExtractWithoutOverwrite(temporary, root);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("无法从官网下载安装包：" + ex.Message, ex);
        }
        finally
        {
            try { File.Delete(temporary); }
            catch (Exception) { }
        }
    }

    /// <summary>把安装包解压到目录；已存在的文件保留不动。返回新写入的文件数。</summary>
    internal static int ExtractWithoutOverwrite(string packagePath, string root)
    {
        var fullRoot = Path.GetFullPath(root);
        Directory.CreateDirectory(fullRoot);
        var written = 0;
        using var archive = ZipFile.OpenRead(packagePath);
        foreach (var entry in archive.Entries)
        {
            var destination = Path.GetFullPath(Path.Combine(fullRoot, entry.FullName));
            if (!destination.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            if (File.Exists(destination)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, overwrite: false);
            written++;
        }
        return written;
    }
}
