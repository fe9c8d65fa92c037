/*
 * Splits a category code into fixed-width segments and keeps them as one immutable row, together
 * with the full code, name and description.
 */
namespace EvveVik.App;

public sealed record CategoryManagerRow(
    string Top,
    string Special,
    string Large,
    string Middle,
    string Small,
    string Child,
    string Code,
    string Name,
    string Description)
{
    public static CategoryManagerRow Create(string code, string name, string description)
    {
        // Clips at the string's end, so short codes leave the later parts empty. For example, code
        // "1234567" gives 1, 2, 3, 45, 67 and an empty Child.
        static string Part(string value, int start, int length) =>
            value.Length > start ? value.Substring(start, Math.Min(length, value.Length - start)) : string.Empty;

        return new CategoryManagerRow(
            Part(code, 0, 1), Part(code, 1, 1), Part(code, 2, 1),
            Part(code, 3, 2), Part(code, 5, 2), Part(code, 7, 2), code, name, description);
    }
}
