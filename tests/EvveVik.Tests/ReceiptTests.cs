using EvveVik.App;

namespace EvveVik.Tests;

public class ReceiptTests
{
    [Theory]
    [InlineData("cswj", true)]      // 拼音首字母：长沙五金
    [InlineData("CSWJ", true)]
    [InlineData("五金", true)]      // 原文
    [InlineData("sj2025", true)]    // 收据号，忽略大小写
    [InlineData("1250", true)]      // 金额 1250.00 只比数字
    [InlineData("12.50", true)]
    [InlineData("xyz", false)]
    [InlineData("", true)]
    public void SearchMatchesTextPinyinInitialsAndAmounts(string query, bool expected) =>
        Assert.Equal(expected, ReceiptSearch.Match(query, "SJ2025000001", "长沙五金", 1250m.ToString("0.00")));

    [Theory]
    [InlineData("", true)]
    [InlineData("a", false)]
    [InlineData("ab", true)]
    [InlineData("五", true)]
    public void SearchWaitsForTwoKeyCharactersUnlessChinese(string query, bool expected) =>
        Assert.Equal(expected, ReceiptSearch.Ready(query));
}
