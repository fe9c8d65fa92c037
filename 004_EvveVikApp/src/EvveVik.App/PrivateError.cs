/*
 * Turns an exception into a generic failure message that names the action, after appending the
 * timestamped action and full exception text to a diagnostic log under the local application data
 * folder.
 */
namespace EvveVik.App;

internal static class PrivateError
{
    public static string Message(Exception error, string action)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveVik");
            var path = Path.Combine(directory, "脱敏诊断日志.txt");
            Directory.CreateDirectory(directory);
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {action}{Environment.NewLine}{error}{Environment.NewLine}{new string('-', 80)}{Environment.NewLine}");
        }
        catch { }

        // Exception details stay out of the returned text.
        return action + "失败，请稍后重试；详细原因已记录到本机诊断日志。";
    }
}
