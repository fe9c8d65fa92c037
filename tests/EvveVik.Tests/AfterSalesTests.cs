using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using EvveVik.App;

namespace EvveVik.Tests;

public class AfterSalesTests
{
    private const string Fr3 = """
        <?xml version="1.0" encoding="gb2312"?>
        <TfrxReport Version="4.0">
          <TfrxReportPage Name="Page1" PaperWidth="60" PaperHeight="40">
            <TfrxMasterData Name="MasterData1" Left="5" Top="18.9" Width="226" Height="151">
              <TfrxMemoView Name="Memo1" Left="10" Top="5" Width="100" Height="20" Font.Height="-16" Font.Name="宋体" Font.Style="1" HAlign="haCenter" Text="品名"/>
              <TfrxBarCodeView Name="BarCode1" Left="10" Top="40" Width="120" Height="40"/>
              <TfrxLineView Name="Line1" Left="0" Top="90" Width="200" Height="0"/>
            </TfrxMasterData>
          </TfrxReportPage>
        </TfrxReport>
        """;

    [Theory]
    [InlineData("plain")]
    [InlineData("gzip")]
    [InlineData("gbk")]
    [InlineData("legacy")]
    [InlineData("legacy, view with a closing tag")]
    public void Fr3ParserReadsPageAndNestedItemsInEveryForm(string form)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var gbk = Encoding.GetEncoding(936);
        var bytes = form switch
        {
            "plain" => Encoding.UTF8.GetBytes(Fr3.Replace("gb2312", "utf-8")),
            "gzip" => Gzip(Encoding.UTF8.GetBytes(Fr3.Replace("gb2312", "utf-8"))),
            "gbk" => gbk.GetBytes(Fr3),
            "legacy" => gbk.GetBytes(Fr3[..Fr3.IndexOf("</TfrxMasterData>")]),
            _ => gbk.GetBytes(Fr3[..Fr3.IndexOf("</TfrxMasterData>")].Replace("品名\"/>", "品名\"></TfrxMemoView>"))
        };

        var preview = Fr3LabelPreviewParser.Parse(bytes);

        Assert.Equal((60d, 40d), (preview.PageWidthMillimeters, preview.PageHeightMillimeters));
        Assert.Equal([Fr3PreviewKind.Text, Fr3PreviewKind.BarCode, Fr3PreviewKind.Line], preview.Items.Select(x => x.Kind));
        var memo = preview.Items[0];
        Assert.Equal((15d, 23.9d, "品名", 16d, true, true), (memo.Left, memo.Top, memo.Text, memo.FontSize, memo.Bold, memo.Centered));
        Assert.Equal((15d, 58.9d), (preview.Items[1].Left, preview.Items[1].Top));
    }

    [Fact]
    public void Fr3ParserRefusesFileWithoutPage()
        => Assert.Throws<InvalidDataException>(() => Fr3LabelPreviewParser.Parse(Encoding.UTF8.GetBytes("<TfrxReport><TfrxDataPage/></TfrxReport>")));

    [Fact]
    public void CategoryPackageParsesLevelsOrphansDuplicatesAndIdsSentAsStrings()
    {
        var json = Encoding.UTF8.GetBytes("""
            [{"lb":1,"c":1,"c1":0,"lqm":"食品","lsm":""},
             {"lb":1,"c":1,"c1":12,"lqm":"饮料"},
             {"lb":"1","c":"1","c1":"123","lqm":"茶饮"},
             {"lb":1,"c":1,"c1":12345,"lqm":""},
             {"lb":1,"c":1,"c1":9912345,"lqm":"孤儿"},
             {"lb":1,"c":1,"c1":12,"lqm":"重复"}]
            """);
        var item = new PlatformCategoryBackup(7, 3, "甲店", 2, "二号店", 1, 6, "", "张三", new DateTime(2024, 5, 1), "备注");

        var package = new CategoryBackupService().ParsePackage(Gzip(json), item);

        Assert.Equal(["顶级", "特大类", "大类", "中类", "小类", "特大类"], package.Rows.Select(x => x.Level));
        Assert.Equal(["", "1:0", "1:12", "1:123", "1:99123", "1:0"], package.Rows.Select(x => x.ParentCode));
        Assert.Equal((1, 1, 1), (package.EmptyNames, package.Orphans, package.DuplicateCodes));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(json)).ToLowerInvariant(), package.Sha256);
        Assert.Equal(("甲店", 2, 6), (package.CustomerName, package.StoreNumber, package.RawRows.GetArrayLength()));
        const string stats = "总数 6　顶级 1　特大类 2　大类 1　中类 1　小类 1　子类 0";
        Assert.Equal(stats, package.Statistics);
        Assert.Equal(stats, new CategoryBackupPreview(package.Rows, package.LevelCounts, 1, 1, 1, [], "", "").Statistics);
        Assert.Throws<InvalidDataException>(() => new CategoryBackupService().ParsePackage(Gzip("{}"u8.ToArray()), item));
    }

    [Fact]
    public void SessionOutlivesTheLastWindowUntilItsGracePeriodOrClear()
    {
        var changes = new List<bool>();
        AfterSalesSessionCache.SessionChanged += changes.Add;
        try
        {
            AfterSalesSessionCache.Clear();
            changes.Clear();
            var session = new SalesPlatformSession("t", "张三", "新创", "13800000000");
            AfterSalesSessionCache.Set(session);
            AfterSalesSessionCache.BeginUse();
            AfterSalesSessionCache.EndUse();
            Assert.Same(session, AfterSalesSessionCache.Current); // 最后一个窗口关闭后还有 20 分钟宽限
            AfterSalesSessionCache.Clear();
            Assert.Null(AfterSalesSessionCache.Current);
            Assert.Equal([true, false], changes);
        }
        finally
        {
            AfterSalesSessionCache.SessionChanged -= changes.Add;
        }
    }

    [Fact]
    public void LabelSyncTakesRealFilesOfItsRootEvenUnderATempFolder()
    {
        var root = Path.Combine(TestEnvironment.TempDirectory(), "Temp", "标签打印");
        foreach (var name in new[] { "格式/价签.fr3", "Print.exe", "~$价签.fr3", "价签.fr3.jwsync.tmp", "cache/x.fr3", "格式/temp/y.fr3" })
        {
            var path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, name);
        }

        var synced = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(x => !LabelProgramSyncService.IsTransient(root, x))
            .Select(x => LabelProgramSyncService.NormalizeRelative(root, x)).Order(StringComparer.Ordinal);

        Assert.Equal(["Print.exe", "格式/价签.fr3"], synced);
        Assert.True(LabelProgramSyncService.IsInsideRoot(root, Path.Combine(root, "格式", "新.fr3")));
        Assert.False(LabelProgramSyncService.IsInsideRoot(root, root));
        Assert.False(LabelProgramSyncService.IsInsideRoot(root, Path.GetFullPath(Path.Combine(root, "..", "外.fr3"))));
    }

    private static byte[] Gzip(byte[] data)
    {
        using var memory = new MemoryStream();
        using (var gzip = new GZipStream(memory, CompressionLevel.Optimal)) gzip.Write(data);
        return memory.ToArray();
    }
}
