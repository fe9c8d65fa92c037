/*
 * Reads an import spreadsheet (.xlsx, .xls or .csv) into a table, checks its headers and rows, and
 * returns an ImportPlan. ReadAsync picks a reader by extension and normalizes the header names.
 * DetectKind may then replace the caller's kind, based on those headers. Each cell is cleaned, and
 * each row gets errors for blank required columns and non-numeric codes; duplicate codes are
 * flagged once all rows are read. Rows with errors are kept; only fully blank rows are skipped.
 */
using System.Data;
using ExcelDataReader;
using EvveVik.Application.DTOs;
using EvveVik.Application.Interfaces;
using EvveVik.Domain.Enums;
using EvveVik.Domain.Exceptions;
using System.Text;
using System.Text.RegularExpressions;

namespace EvveVik.Infrastructure.Data.Excel;

public sealed class ImportFileReader : IImportFileReader
{
    /// <summary>
    /// ReadAsync indexes this map directly, so the resolved kind must be one of these four keys.
    /// </summary>
    private static readonly IReadOnlyDictionary<ImportKind, string[]> Required = new Dictionary<ImportKind, string[]>
    {
        [ImportKind.Supplier] = ["货商号", "货商名"],
        [ImportKind.Category] = ["分类名", "分类码"],
        [ImportKind.Department] = ["柜组名", "柜组码"],
        [ImportKind.Product] = ["品名"]
    };

    public async Task<ImportPlan> ReadAsync(string path, ImportKind kind, CancellationToken cancellationToken = default)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is not ".xlsx" and not ".xls" and not ".csv")
            throw new SolnetixDataException("仅支持 .xlsx、.xls 和 .csv 文件。");
        var table = ext == ".csv" ? await ReadCsvAsync(path, cancellationToken) : ReadExcel(path);
        if (table.Columns.Count == 0)
            throw new SolnetixDataException("文件中没有可读取的表头。");
        var headers = table.Columns.Cast<DataColumn>().Select(x => Normalize(x.ColumnName)).ToArray();
        // The headers can override the passed kind: a file with 品名 and 条码 is read as Product even
        // when Supplier was selected.
        kind = DetectKind(headers, kind);
        // Compared against normalized headers, so a header typed as "货商 号" still satisfies 货商号.
        var missing = Required[kind].Except(headers).ToArray();
        if (missing.Length > 0)
            throw new SolnetixDataException("缺少必填列：" + string.Join("、", missing));

        var rows = new List<ImportRow>();
        for (var i = 0; i < table.Rows.Count; i++)
        {
            // ToDictionary throws if two columns normalize to the same header name.
            var values = headers.Select((h, c) =>
            {
                // An empty cell comes back as DBNull, which converts to "", so blanks are ordinary
                // empty strings from here on.
                var v = Convert.ToString(table.Rows[i][c]) ?? "";
                // Barcode columns keep every character and internal spacing after NFKC, while
                // other text loses characters outside letters, digits and printable ASCII.
                return (h, h is "条码" or "主条码" or "辅助码" ? CleanBarcode(v) : CleanText(v));
            }).ToDictionary(x => x.h, x => x.Item2);
            // 跳过空行（所有值都为空）
            if (values.Values.All(string.IsNullOrWhiteSpace)) continue;

            var errors = Required[kind]
                .Where(h => string.IsNullOrWhiteSpace(values.GetValueOrDefault(h)))
                .Select(h => h + "不能为空").ToList();
            var codeHeader = kind switch
            {
                ImportKind.Supplier => "货商号",
                ImportKind.Category => "分类码",
                ImportKind.Department => "柜组码",
                _ => ""
            };
            // The required check above guarantees this key exists; "007" parses, but "1.5" and ""
            // do not, so a blank code gets both the empty and the not-numeric error.
            if (codeHeader.Length > 0 && !long.TryParse(values[codeHeader], out _))
                errors.Add(codeHeader + "必须是数字");
            rows.Add(new ImportRow(i + 2, values, errors));
        }
        // 码类型（供应商/分类/柜组）检查重复编码
        var codeHeader2 = kind switch
        {
            ImportKind.Supplier => "货商号",
            ImportKind.Category => "分类码",
            ImportKind.Department => "柜组码",
            _ => ""
        };
        if (codeHeader2.Length > 0)
        {
            var duplicates = rows.Where(r => !string.IsNullOrWhiteSpace(r.Values.GetValueOrDefault(codeHeader2)))
                .GroupBy(r => r.Values[codeHeader2], StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).ToDictionary(g => g.Key, g => g.Select(r => r.RowNumber).ToArray());
            if (duplicates.Count > 0)
                rows = rows.Select(row => duplicates.TryGetValue(row.Values.GetValueOrDefault(codeHeader2, ""), out var dup)
                    ? row with { Errors = row.Errors.Concat([codeHeader2 + $"重复（Excel行：{string.Join("、", dup)}）"]).ToArray() }
                    : row).ToList();
        }
        return new ImportPlan(kind, path, headers, rows);
    }

    private static DataTable ReadExcel(string path)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // FileShare.ReadWrite allows reading a file that another program still has open for
        // writing.
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        // Only the first sheet is read, and its first row supplies the column names; a workbook
        // with no sheets yields an empty table, which ReadAsync rejects.
        return reader.AsDataSet(new ExcelDataSetConfiguration { ConfigureDataTable = _ => new ExcelDataTableConfiguration { UseHeaderRow = true } }).Tables.Cast<DataTable>().FirstOrDefault() ?? new DataTable();
    }

    private static async Task<DataTable> ReadCsvAsync(string path, CancellationToken token)
    {
        var lines = ReadTextLines(await File.ReadAllBytesAsync(path, token));
        var table = new DataTable();
        if (lines.Count == 0) return table;
        foreach (var h in ParseCsv(lines[0])) table.Columns.Add(Normalize(h));
        foreach (var line in lines.Skip(1))
        {
            var cells = ParseCsv(line); var row = table.NewRow();
            // Cells past the header count are dropped; missing trailing cells stay DBNull.
            for (var i = 0; i < Math.Min(cells.Count, table.Columns.Count); i++) row[i] = cells[i];
            table.Rows.Add(row);
        }
        return table;
    }

    /// <summary>CSV 等文本按 UTF-8 读；不是合法 UTF-8 时按旧版中文代码页 GB18030 读（表格软件导出的 CSV 常是这样）。</summary>
    public static List<string> ReadTextLines(byte[] bytes)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding encoding;
        // The strict decoder throws on invalid UTF-8; the decoded string is discarded and serves
        // only as this test.
        try { new UTF8Encoding(false, true).GetString(bytes); encoding = Encoding.UTF8; }
        catch (DecoderFallbackException) { encoding = Encoding.GetEncoding("GB18030"); }
        using var reader = new StreamReader(new MemoryStream(bytes), encoding);
        var lines = new List<string>();
        while (reader.ReadLine() is { } line) lines.Add(line);
        return lines;
    }

    private static List<string> ParseCsv(string line)
    {
        var result = new List<string>(); var sb = new System.Text.StringBuilder(); var quote = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // A doubled quote inside a quoted field yields one literal quote, so "a""b",c parses
            // to a"b and c; other quotes only toggle quoting.
            if (c == '"') { if (quote && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else quote = !quote; }
            else if (c == ',' && !quote) { result.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        // The last field is always added, so "a,b," gives three cells, the last empty.
        result.Add(sb.ToString()); return result;
    }

    private static ImportKind DetectKind(IReadOnlyCollection<string> headers, ImportKind selected)
    {
        // Product is checked first, and Category and Department require 品名 to be absent, so
        // product files carrying category or department columns stay Product.
        if (headers.Contains("品名") && headers.Any(x => x is "条码" or "规格" or "零售价" or "进价" or "单位"))
            return ImportKind.Product;
        if (headers.Contains("货商号") && headers.Contains("货商名")) return ImportKind.Supplier;
        if (headers.Contains("分类码") && headers.Contains("分类名") && !headers.Contains("品名")) return ImportKind.Category;
        if (headers.Contains("柜组码") && headers.Contains("柜组名") && !headers.Contains("品名")) return ImportKind.Department;
        return selected;
    }

    /// <summary>
    /// Only ASCII spaces and line breaks are removed inside the name; other whitespace is trimmed
    /// from the ends only.
    /// </summary>
    private static string Normalize(string value) => value.Trim().Replace(" ", "").Replace("\r", "").Replace("\n", "");

    /// <summary>
    /// NFKC 规范化后只保留字母、数字（含汉字）和可打印 ASCII 字符，
    /// 换行和制表符视为空格，连续空白合并为一个空格。
    /// </summary>
    private static string CleanText(string value)
    {
        var normalized = value.Normalize(NormalizationForm.FormKC).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        // Runs after NFKC, so full-width letters and punctuation are already ASCII and survive;
        // CJK punctuation such as "、" is removed.
        var clean = new string(normalized.Where(c => char.IsLetterOrDigit(c) || c == ' ' || (c >= '\x20' && c <= '\x7E')).ToArray());
        // Example: "  a \n  b " becomes "a b".
        return Regex.Replace(clean, @"\s+", " ").Trim();
    }

    /// <summary>
    /// 条码做 NFKC 规范化（全角字符转为半角），并去除换行和制表符。
    /// </summary>
    private static string CleanBarcode(string value) =>
        value.Normalize(NormalizationForm.FormKC).Replace("\r", "").Replace("\n", "").Replace("\t", "").Trim();
}
