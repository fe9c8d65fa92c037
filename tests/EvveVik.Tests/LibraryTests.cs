using System.IO.Compression;
using System.Text;
using EvveVik.Application.DTOs;
using EvveVik.Application.LegacySql;
using EvveVik.Domain.Enums;
using EvveVik.Domain.Exceptions;
using EvveVik.Infrastructure.Configuration;
using EvveVik.Infrastructure.Data.Excel;
using EvveVik.Infrastructure.Data.SqlServer;

namespace EvveVik.Tests;

[Collection("settings.json")] // 与视图模型的测试共用同一个设置文件，不能并行
public class LibraryTests
{
    [Fact]
    public async Task IniParserReadsStoresFromThisIpSectionOnly()
    {
        var dir = TestEnvironment.TempDirectory();
        var ini = Path.Combine(dir, "jwinip.ini");
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var text = "[Other]\r\ntcpip009=1.1.1.1;ignored\r\n[thisip]\r\n// 注释\r\n;tcpip007=x;y\r\ntcpip012 = 192.168.1.5;SERVER12\r\ntcpip003=192.168.1.3;tcp:server3\r\ntcpip004=192.168.1.4;\r\ntcpip0005=a;b\r\n";
        await File.WriteAllBytesAsync(ini, Encoding.GetEncoding(936).GetBytes("; 嘉为门店\r\n" + text));

        var stores = await new SolnetixConnectionFactory(new SolnetixIniParser()).AutoDiscoverStoresAsync(ini);

        Assert.Equal([3, 12], stores.Select(x => x.StoreNumber));
        Assert.Equal(("192.168.1.5", "SERVER12", ini), (stores[1].LocalAddress, stores[1].Server, stores[1].IniPath));
        Assert.Empty(await new SolnetixIniParser().ParseAsync(Path.Combine(dir, "missing.ini")));
    }

    [Fact]
    public async Task ImportFileReaderTurnsCsvIntoPlanWithRowRules()
    {
        var path = Path.Combine(TestEnvironment.TempDirectory(), "suppliers.csv");
        await File.WriteAllTextAsync(path, "货商号, 货商名\n1,\"甲,乙\"\"商行\"\"\"\n,空号\n\n x ,坏号\n1,重复\n");

        var plan = await new ImportFileReader().ReadAsync(path, ImportKind.Product);

        Assert.Equal(ImportKind.Supplier, plan.Kind);
        Assert.Equal([2, 3, 5, 6], plan.Rows.Select(x => x.RowNumber));
        Assert.Equal("甲,乙\"商行\"", plan.Rows[0].Values["货商名"]);
        Assert.Equal(["货商号重复（Excel行：2、6）"], plan.Rows[0].Errors);
        Assert.Equal(["货商号不能为空", "货商号必须是数字"], plan.Rows[1].Errors);
        Assert.Equal(["货商号必须是数字"], plan.Rows[2].Errors);
        Assert.Equal((0, 4), (plan.ValidCount, plan.ErrorCount));
    }

    [Fact]
    public async Task ImportFileReaderReadsXlsxProductsAndLegacyCodePageCsvAndRefusesMissingColumnsAndOtherFiles()
    {
        var dir = TestEnvironment.TempDirectory();
        var xlsx = Path.Combine(dir, "goods.xlsx");
        WriteXlsx(xlsx, ["品名", "条 码", "规格"], ["可乐×2😀  大瓶", "６９０１２３", "500ml"]);

        var plan = await new ImportFileReader().ReadAsync(xlsx, ImportKind.Supplier);

        Assert.Equal(ImportKind.Product, plan.Kind);
        var row = Assert.Single(plan.Rows);
        Assert.True(row.IsValid);
        Assert.Equal(("可乐2 大瓶", "690123"), (row.Values["品名"], row.Values["条码"]));

        var legacy = Path.Combine(dir, "legacy.csv");
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        await File.WriteAllBytesAsync(legacy, Encoding.GetEncoding("GB18030").GetBytes("分类码,分类名\n1,食品\n"));
        Assert.Equal("食品", Assert.Single((await new ImportFileReader().ReadAsync(legacy, ImportKind.Category)).Rows).Values["分类名"]);

        var csv = Path.Combine(dir, "category.csv");
        await File.WriteAllTextAsync(csv, "分类码,备注\n1,x\n");
        var missing = await Assert.ThrowsAsync<SolnetixDataException>(() => new ImportFileReader().ReadAsync(csv, ImportKind.Category));
        Assert.Equal("缺少必填列：分类名", missing.Message);
        await Assert.ThrowsAsync<SolnetixDataException>(() => new ImportFileReader().ReadAsync(Path.Combine(dir, "a.txt"), ImportKind.Category));
    }

    [Fact]
    public async Task UserSettingsStoreSavesStoresNewestFirstAndReadsThemBack()
    {
        var store = new UserSettingsStore();
        var first = new SolnetixConnectionInfo(1, "127.0.0.1", "localhost", "a.ini", "一店"); // 视图模型的测试会探测这里存下的门店：只用本机
        var second = new SolnetixConnectionInfo(2, "127.0.0.1", "localhost", "a.ini", "二店");

        await store.SaveSuccessfulStoreAsync(first);
        await store.SaveSuccessfulStoreAsync(second);
        await store.SaveSuccessfulStoreAsync(first with { Server = "LOCALHOST", StoreName = "一店新" });

        var saved = await store.LoadSavedStoresAsync();
        Assert.Equal(["一店新", "二店"], saved.Where(x => x.Server.Equals("localhost", StringComparison.OrdinalIgnoreCase)).Select(x => x.StoreName));
        Assert.Equal(1, await store.LoadLastStoreAsync());
        Assert.Equal("LOCALHOST|1", await store.LoadLastStoreKeyAsync());
        if (OperatingSystem.IsWindows())
        {
            await store.SaveLoginAsync(first, " 8 ", "pw", remember: true);
            Assert.Equal(("8", "pw"), await store.LoadLoginAsync(first));
        }
        else
        {
            // 登录密码用 DPAPI 加密，只有 Windows 有
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => store.SaveLoginAsync(first, "8", "pw", true));
        }
    }

    [Fact]
    public void OleDbRewriteTurnsNamedParametersIntoPositionalOnesInTextOrder()
    {
        var text = "SELECT '@no', N'it''s @no', [@no] FROM t -- @no\nWHERE a=@q OR b LIKE '%'+@q+'%' /* @no */ OR c=@Other_1; SELECT @@ROWCOUNT, @q";

        var rewritten = SqlCommand.RewriteForOleDb(text, out var names);

        Assert.Equal("SELECT '@no', N'it''s @no', [@no] FROM t -- @no\nWHERE a=? OR b LIKE '%'+?+'%' /* @no */ OR c=?; SELECT @@ROWCOUNT, ?", rewritten);
        Assert.Equal(["@q", "@q", "@Other_1", "@q"], names);
    }

    private static void WriteXlsx(string path, params string[][] rows)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xml);
        }
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        Add("_rels/.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Add("xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"{rel}\"><sheets><sheet name=\"S\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>");
        Add("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        var data = string.Concat(rows.Select(r => "<row>" + string.Concat(r.Select(c => $"<c t=\"inlineStr\"><is><t>{System.Security.SecurityElement.Escape(c)}</t></is></c>")) + "</row>"));
        Add("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{main}\"><sheetData>{data}</sheetData></worksheet>");
    }
}
