namespace EvveVik.App;

/// <summary>
/// 外部工具（标签打印、电子秤数据同步）的安装目录。
/// 这里只有主视图模型生成默认快捷入口所需的两个目录；下载安装部分由主窗口一侧补齐。
/// </summary>
internal sealed class ExternalToolPackageService
{
    /// <summary>标签打印程序（Print.exe）所在目录。</summary>
    public static string LabelRoot => @"D:\JwForAll\标签打印";

    /// <summary>电子秤数据同步程序（ScaleManageServer.exe）所在目录。</summary>
    public static string ScaleRoot => @"D:\JwForAll\电子秤数据同步";
}
