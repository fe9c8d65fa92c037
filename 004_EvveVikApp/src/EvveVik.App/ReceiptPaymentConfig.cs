/*
 * Holds receipt payment-method settings and a receipt's header, lines and payments, plus substring
 * search over receipt text. Queries and values are cut down to lowercase letters and digits. Each
 * value also gets its first-letter pinyin appended after a bar, and results are cached per raw
 * string.
 */
namespace EvveVik.App;

public sealed record ReceiptPayConfig(string MethodCode, string DisplayName, bool Enabled, string PayeeName, string AccountText, byte[]? QrImage);
public sealed record ReceiptDocument(ReceiptRow Header, IReadOnlyList<ReceiptLineRow> Lines, IReadOnlyList<ReceiptPaymentRow> Payments);
internal static class ReceiptSearch { private static readonly System.Collections.Concurrent.ConcurrentDictionary<string,string> SearchTextCache=new(StringComparer.Ordinal);
/// <summary>
/// A query is ready when it is empty, has any non-ASCII character, or keeps at least two letters or
/// digits; for example "a-" reduces to "a" and is not ready.
/// </summary>
public static bool Ready(string query) { var s=(query??"").Trim(); return s.Length==0 || s.Any(c=>c>127) || Key(s).Length>=2; }
    public static bool Match(string query,params string[] values){var q=Key(query); if(q.Length==0)return true; foreach(var v in values) if(SearchText(v).Contains(q,StringComparison.OrdinalIgnoreCase))return true; return false;}
    public static void Warm(IEnumerable<string> values){foreach(var v in values)SearchText(v);}
    private static string SearchText(string? value){var raw=value??""; if(SearchTextCache.TryGetValue(raw,out var hit))return hit; var result=Key(raw);
        try { var pinyin=Key(ToolGood.Words.FirstPinyin.WordsHelper.GetFirstPinyin(raw)); if(pinyin.Length>0)result+="|"+pinyin; } catch { }
        // Past 10,000 entries the whole cache is emptied, not trimmed.
        if(SearchTextCache.Count>10000)SearchTextCache.Clear(); SearchTextCache[raw]=result; return result;}
    private static string Key(string? value)=>new string((value??"").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());}
