/*
 * Builds a label preview from FR3 report bytes by unpacking gzip or ZIP content, then trying three
 * parsers in turn: strict UTF-8 XML, code-page XML, and a regex scan of raw tags read as Latin-1.
 * Both the XML and regex paths walk the page's elements while adding each container's Left/Top to
 * its children, so items end up with page-absolute positions. Elements whose type ends in "View"
 * become preview items and are not descended into. Page size is clamped to 20–500 wide and 10–500
 * high.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace EvveVik.App;

/// <summary>解析标签 FR3 的最小预览数据。</summary>
public static class Fr3LabelPreviewParser
{
    public static Fr3LabelPreview Parse(byte[] bytes)
    {
        // Compressed input must be expanded first, or neither the XML parse nor the tag scan would
        // find any markup.
        bytes = Unpack(bytes);
        XDocument document;
        try
        {
            // The decoder is built to throw on invalid bytes, so non-UTF-8 files fall through to
            // the code-page attempt instead of parsing with replacement characters.
            document = XDocument.Parse(new UTF8Encoding(false, true).GetString(bytes));
        }
        catch
        {
            try
            {
                document = LoadLegacyChineseXml(bytes);
            }
            catch
            {
                // Reached only when no encoding yields well-formed XML; the tag scan tolerates
                // broken markup.
                return ParseLegacyLayout(bytes);
            }
        }
        var page = document.Descendants().FirstOrDefault(x => TypeName(x).Contains("ReportPage", StringComparison.OrdinalIgnoreCase));
        if (page == null)
        {
            throw new InvalidDataException("该标签文件中没有可预览的页面。");
        }
        var sourceWidth = Number(page, "PaperWidth", 80);
        var sourceHeight = Number(page, "PaperHeight", 40);
        var items = new List<Fr3PreviewItem>();
        ReadChildren(page, 0, 0, items);
        if (sourceHeight <= 0)
        {
            // A zero or negative height is rebuilt from the lowest item bottom divided by
            // 3.7795275591; e.g. a bottom of 300 gives about 79.4. With no items the default 150
            // gives about 39.7, which Max raises to 40.
            sourceHeight = Math.Max(40, items.Select(x => x.Top + x.Height).DefaultIfEmpty(150).Max() / 3.7795275591);
        }
        return new(Math.Clamp(sourceWidth, 20, 500), Math.Clamp(sourceHeight, 10, 500), items);
    }

    private static void ReadChildren(XElement parent, double offsetX, double offsetY, List<Fr3PreviewItem> items)
    {
        foreach (var element in parent.Elements())
        {
            var type = TypeName(element);
            // Offsets carry the accumulated position of enclosing containers; e.g. a band at Top
            // 20 holding a view at Top 5 yields an item at Top 25.
            var left = offsetX + Number(element, "Left", 0);
            var top = offsetY + Number(element, "Top", 0);
            var width = Number(element, "Width", 0);
            var height = Number(element, "Height", 0);
            if (type.EndsWith("View", StringComparison.OrdinalIgnoreCase))
            {
                // Checks run in this order, so a type containing both "BarCode" and "Line" counts
                // as a barcode; anything unmatched is treated as text.
                var kind = type.Contains("BarCode", StringComparison.OrdinalIgnoreCase) ? Fr3PreviewKind.BarCode
                    : type.Contains("Picture", StringComparison.OrdinalIgnoreCase) ? Fr3PreviewKind.Picture
                    : type.Contains("Line", StringComparison.OrdinalIgnoreCase) ? Fr3PreviewKind.Line : Fr3PreviewKind.Text;
                var fontStyle = Text(element, "Font.Style");
                items.Add(new(kind, left, top, width, height, Text(element, "Text"), Text(element, "Font.Name"),
                    Math.Abs(Number(element, "Font.Height", -12)), fontStyle.Contains('1'), Text(element, "HAlign").Contains("Center", StringComparison.OrdinalIgnoreCase)));
            }
            else
            {
                // Non-view elements are treated as containers, and their own position becomes the
                // offset for their children.
                ReadChildren(element, left, top, items);
            }
        }
    }
    private static string Text(XElement element, string name)
        => element.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value ?? string.Empty;
    private static double Number(XElement element, string name, double fallback)
        => double.TryParse(Text(element, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    private static string TypeName(XElement element)
    {
        // Explicit type attributes win in this order; the element's own tag name is used only when
        // all of them are blank.
        foreach (var name in new[] { "ClassName", "Class", "Type", "ObjectType" })
        {
            var value = Text(element, name);
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        return element.Name.LocalName;
    }
    private static byte[] Unpack(byte[] bytes)
    {
        // Bytes 1F 8B are the gzip signature.
        if (bytes.Length > 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
        {
            using var input = new GZipStream(new MemoryStream(bytes, false), CompressionMode.Decompress);
            using var output = new MemoryStream();
            input.CopyTo(output);
            return output.ToArray();
        }
        // Bytes 50 4B ("PK") mark a ZIP archive. The first entry ending in .fr3 is preferred,
        // otherwise the first entry, and an empty archive returns the input unchanged.
        if (bytes.Length > 4 && bytes[0] == 0x50 && bytes[1] == 0x4b)
        {
            using var archive = new ZipArchive(new MemoryStream(bytes, false), ZipArchiveMode.Read);
            var entry = archive.Entries.FirstOrDefault(x => x.FullName.EndsWith(".fr3", StringComparison.OrdinalIgnoreCase))
                ?? archive.Entries.FirstOrDefault();
            if (entry == null) return bytes;
            using var input = entry.Open();
            using var output = new MemoryStream();
            input.CopyTo(output);
            return output.ToArray();
        }
        return bytes;
    }

    private static XDocument LoadLegacyChineseXml(byte[] bytes)
    {
        // The provider must be registered before code page 936 can be requested on .NET Core.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        foreach (var encoding in new[] { System.Text.Encoding.GetEncoding(936), System.Text.Encoding.GetEncoding(54936), System.Text.Encoding.Default })
        {
            try
            {
                var text = encoding.GetString(bytes);
                var xmlStart = text.IndexOf('<');
                // Anything before the first '<' is dropped, such as a byte-order mark decoded as
                // stray characters.
                if (xmlStart > 0) text = text[xmlStart..];
                // Control characters are removed because XDocument.Parse rejects them.
                text = new string(text.Where(IsXmlCharacter).ToArray());
                return XDocument.Parse(text);
            }
            catch { }
        }
        throw new InvalidDataException("该标签文件不是可预览的 FR3 格式。");
    }
    private static bool IsXmlCharacter(char value) => value is '\t' or '\n' or '\r' || value >= 0x20;

    /// <summary>按 Latin-1 读取旧版布局，并兼容其中保存的中文文本。</summary>
    private static Fr3LabelPreview ParseLegacyLayout(byte[] bytes)
    {
        // Latin-1 maps each byte to one char, so the raw bytes can be recovered later for Chinese
        // decoding.
        var latin1 = System.Text.Encoding.Latin1.GetString(bytes);
        var tags = new Regex("<(?<close>/)?(?<type>Tfrx[A-Za-z0-9_]+)(?<attrs>[^>]*)>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        var attributes = new Regex("(?<name>[A-Za-z][A-Za-z0-9.]*)=\"(?<value>[^\"]*)\"", RegexOptions.CultureInvariant);
        var stack = new Stack<(string Type, double Left, double Top)>();
        // The root entry is never popped, so Peek always has an owner with zero offsets.
        stack.Push(("Root", 0, 0));
        var items = new List<Fr3PreviewItem>();
        double sourceWidth = 80, sourceHeight = 40;
        foreach (Match tag in tags.Matches(latin1))
        {
            var type = tag.Groups["type"].Value;
            if (tag.Groups["close"].Success)
            {
                if (type.EndsWith("View", StringComparison.OrdinalIgnoreCase)) continue;
                // Pops until the matching open tag is removed, closing unmatched inner containers
                // too; closing tags for views are skipped because views are never pushed.
                while (stack.Count > 1 && !stack.Pop().Type.Equals(type, StringComparison.OrdinalIgnoreCase)) { }
                continue;
            }
            // Duplicate attribute names keep their first value.
            var values = attributes.Matches(tag.Groups["attrs"].Value).Cast<Match>().GroupBy(x => x.Groups["name"].Value, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First().Groups["value"].Value, StringComparer.OrdinalIgnoreCase);
            if (type.Contains("ReportPage", StringComparison.OrdinalIgnoreCase))
            {
                sourceWidth = Number("PaperWidth", sourceWidth); sourceHeight = Number("PaperHeight", sourceHeight);
            }
            var owner = stack.Peek();
            var left = owner.Left + Number("Left", 0); var top = owner.Top + Number("Top", 0);
            var isView = type.EndsWith("View", StringComparison.OrdinalIgnoreCase);
            if (isView)
            {
                var kind = type.Contains("BarCode", StringComparison.OrdinalIgnoreCase) ? Fr3PreviewKind.BarCode
                    : type.Contains("Picture", StringComparison.OrdinalIgnoreCase) ? Fr3PreviewKind.Picture
                    : type.Contains("Line", StringComparison.OrdinalIgnoreCase) ? Fr3PreviewKind.Line : Fr3PreviewKind.Text;
                values.TryGetValue("Text", out var text); values.TryGetValue("Font.Name", out var fontName);
                items.Add(new(kind, left, top, Number("Width", 0), Number("Height", 0), DecodeLegacyValue(text ?? string.Empty), fontName ?? "Arial",
                    Math.Abs(Number("Font.Height", -12)), values.TryGetValue("Font.Style", out var style) && style.Contains('1'),
                    values.TryGetValue("HAlign", out var halign) && halign.Contains("Center", StringComparison.OrdinalIgnoreCase)));
            }
            // Self-closing tags and views have no children, so only open containers supply offsets
            // to later tags.
            if (!tag.Groups["attrs"].Value.TrimEnd().EndsWith('/') && !isView)
            {
                stack.Push((type, left, top));
            }
            // Reads from the current tag's attribute dictionary.
            double Number(string name, double fallback) => values.TryGetValue(name, out var raw)
                && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;
        }
        if (items.Count == 0) throw new InvalidDataException("该标签文件中没有可预览的页面。");
        return new Fr3LabelPreview(Math.Clamp(sourceWidth, 20, 500), Math.Clamp(sourceHeight, 10, 500), items);
    }

    private static string DecodeLegacyValue(string value)
    {
        // Values starting with '[' and pure ASCII values need no re-decoding.
        if (string.IsNullOrWhiteSpace(value) || value.StartsWith('[')) return value;
        if (value.All(x => x <= '\u007f')) return value;
        try
        {
            // Casting each Latin-1 char back to a byte restores the original bytes for decoding
            // with code page 936.
            var originalBytes = value.Select(x => (byte)x).ToArray();
            var decoded = System.Text.Encoding.GetEncoding(936).GetString(originalBytes);
            // Replacement characters mean the bytes were not valid in that code page, so fixed
            // sample text is shown instead.
            return decoded.Contains('�') ? "样例文字" : decoded;
        }
        catch
        {
            return "样例文字";
        }
    }
}
