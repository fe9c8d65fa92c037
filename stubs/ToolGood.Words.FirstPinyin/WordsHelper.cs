// 替身：NuGet 包 ToolGood.Words.FirstPinyin 在本机的包源里没有，这里只写被调用到的 WordsHelper.GetFirstPinyin。
// 汉字的拼音首字母按 GB2312（代码页 936）一级汉字的排列算出：一级汉字（B0A1–D7F9）按拼音排序，
// 每个首字母对应一段连续的编码；二级汉字和 GB2312 以外的字不在拼音序里，原样保留，其他字符也原样保留。
using System.Text;

namespace ToolGood.Words.FirstPinyin;

public static class WordsHelper
{
    private static readonly Encoding Gb2312 = CodePagesEncodingProvider.Instance.GetEncoding(936)!;

    // 各首字母在 GB2312 一级汉字中的第一个字，依次对应 Letters
    private static readonly int[] Starts = "啊芭擦搭蛾发噶哈击喀垃妈拿哦啪期然撒塌挖昔压匝".Select(Code).ToArray();
    private const string Letters = "ABCDEFGHJKLMNOPQRSTWXYZ";
    private const int LevelOneEnd = 0xD7F9;

    public static string GetFirstPinyin(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (var c in text) result.Append(FirstLetter(c));
        return result.ToString();
    }

    private static char FirstLetter(char c)
    {
        if (c < 0x4E00 || c > 0x9FFF) return c;
        var code = Code(c);
        if (code < Starts[0] || code > LevelOneEnd) return c;
        var index = Array.BinarySearch(Starts, code);
        return Letters[index >= 0 ? index : ~index - 1];
    }

    private static int Code(char c)
    {
        var bytes = Gb2312.GetBytes(c.ToString());
        return bytes.Length == 2 ? bytes[0] << 8 | bytes[1] : 0;
    }
}
