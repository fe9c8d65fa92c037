/*
 * Pairs an employee's number, name and role code with a display string.
 */
namespace EvveVik.App.ViewModels;

public sealed record EmployeePermissionPerson(int Number, string Name, int Role)
{
    /// <summary>
    /// Roles 100 and 200 get their own labels; any other role value gets the third label.
    /// </summary>
    public string Display => $"{Number} - {Name}（{(Role == 100 ? "总管" : Role == 200 ? "副管" : "操作员")}）";
}
