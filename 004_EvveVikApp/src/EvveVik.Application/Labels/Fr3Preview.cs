using System.IO.Compression;
using EvveVik.Application.Labels;

namespace EvveVik.App;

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
