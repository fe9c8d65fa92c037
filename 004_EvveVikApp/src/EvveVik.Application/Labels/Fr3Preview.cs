/*
 * Immutable records describe a label page for preview: its size in millimeters and a read-only
 * list of positioned items, each with a kind, text and font styling.
 */
using System.IO.Compression;

namespace EvveVik.App;

/// <summary>标签预览控件的种类。</summary>
public enum Fr3PreviewKind
{
    Text,
    Line,
    BarCode,
    Picture
}

public sealed record Fr3PreviewItem(
    Fr3PreviewKind Kind,
    double Left,
    double Top,
    double Width,
    double Height,
    string Text,
    string FontName,
    double FontSize,
    bool Bold,
    bool Centered);

public sealed record Fr3LabelPreview(
    double PageWidthMillimeters,
    double PageHeightMillimeters,
    IReadOnlyList<Fr3PreviewItem> Items);
