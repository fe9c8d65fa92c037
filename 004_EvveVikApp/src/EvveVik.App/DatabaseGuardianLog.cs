using System.Text;

namespace EvveVik.App;

/// <summary>
/// 守护日志：追加到运行目录的 guardian.log，超过上限时轮换为 guardian.log.1。
/// 普通用户进程无权写锁定目录，所以日志自身的任何错误都被吞掉。
/// </summary>
internal static class DatabaseGuardianLog
{
    internal const long MaximumBytes = 1024 * 1024;
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                var path = DatabaseGuardianRuntimePaths.LogPath;
                var info = new FileInfo(path);
                if (info.Exists && info.Length >= MaximumBytes)
                {
                    File.Move(path, path + ".1", overwrite: true);
                }

                File.AppendAllText(
                    path,
                    $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] [{Environment.ProcessId}] {message}{Environment.NewLine}",
                    new UTF8Encoding(false));
            }
        }
        catch
        {
            // 日志失败不能影响守护或工具箱本身。
        }
    }
}
