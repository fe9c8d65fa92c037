/*
 * Reads a POS client INI file and returns connection entries from its [ThisIp] section, sorted by
 * store number. The bytes are decoded, then each line is scanned; a section flag decides which
 * lines reach the store-line regex.
 */
using System.Text;
using System.Text.RegularExpressions;
using EvveVik.Application.DTOs;

namespace EvveVik.Infrastructure.Configuration;

/// <summary>解析 POS 客户端 INI 配置文件中 [ThisIp] 节的门店连接项。</summary>
public sealed partial class SolnetixIniParser
{
    [GeneratedRegex(@"^tcpip(?<store>\d{3})\s*=\s*(?<local>[^;]*);(?<server>[^\r\n]*)$", RegexOptions.IgnoreCase)]
    private static partial Regex StoreLineRegex();

    public async Task<IReadOnlyList<SolnetixConnectionInfo>> ParseAsync(string path, CancellationToken cancellationToken = default)
    {
        // A missing file yields an empty list rather than an error.
        if (!File.Exists(path)) return [];
        // Code page 936, used by the decoding fallback, is only available after this provider is
        // registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var text = Decode(await File.ReadAllBytesAsync(path, cancellationToken));
        var list = new List<SolnetixConnectionInfo>();
        var inThisIp = false;
        foreach (var raw in text.Split(["\r", "\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            // Removes a byte order mark that decoding leaves on the first line.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.StartsWith("//", StringComparison.Ordinal) || line.StartsWith(';')) continue;
            if (line.StartsWith('['))
            {
                // Any header resets the flag, so parsing stops at the next section.
                inThisIp = line.Equals("[ThisIp]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inThisIp) continue;
            var match = StoreLineRegex().Match(line);
            if (!match.Success) continue;
            var server = match.Groups["server"].Value.Trim();
            if (string.IsNullOrWhiteSpace(server)) continue;
            // Three digits always fit an int; "012" becomes 12.
            list.Add(new SolnetixConnectionInfo(int.Parse(match.Groups["store"].Value), match.Groups["local"].Value.Trim(), server, path, "", null, ""));
        }
        // OrderBy is stable, so duplicate store numbers keep file order.
        return list.OrderBy(x => x.StoreNumber).ToArray();
    }

    private static string Decode(byte[] bytes)
    {
        // Strict decoding throws on invalid UTF-8, which triggers the fallback.
        try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes); }
        catch (DecoderFallbackException) { return Encoding.GetEncoding(936).GetString(bytes); }
    }
}
