/*
 * Holds one category row's fields, plus a combined code.
 */
namespace EvveVik.App;

public sealed record SolnetixCategoryRow(short Lb, short TopCode, int Attributes, int Extra, int CategoryCode, string Name, string Description, int DefaultCounter, int PickingCode, string ExtendedText, int ItemStatistics, int Limits, string Level, string ParentCode)
{
    /// <summary>
    /// For example, TopCode 1 and CategoryCode 203 give "1:203".
    /// </summary>
    public string FullCode => $"{TopCode}:{CategoryCode}";
}
