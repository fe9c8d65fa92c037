using System.Runtime.CompilerServices;

namespace EvveVik.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// UserSettingsStore 的文件路径在类型加载时定下：先把 Linux 的用户数据目录指到临时目录；
    /// “我的文档”在 Linux 上是 HOME/Documents：也指到临时目录，看板配置和每日备份不写进真实的家目录。
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("evvevik-tests-").FullName);
        var home = Directory.CreateTempSubdirectory("evvevik-home-").FullName;
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", home);
    }

    internal static string TempDirectory() => Directory.CreateTempSubdirectory("evvevik-").FullName;
}
