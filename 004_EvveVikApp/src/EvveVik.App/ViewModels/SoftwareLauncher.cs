namespace EvveVik.App.ViewModels;

/// <summary>
/// 一个“佳为软件”快捷登录：JWSoftwareLauncher 表的一行（按工号保存）。
/// PasswordCipher 是 AES 加密后的登录密码；StoreArgument 是启动时附加的位置店号参数。
/// </summary>
public sealed record SoftwareLauncher(
    int Id,
    string DisplayName,
    string TargetPath,
    string WorkingDirectory,
    int StoreNumber,
    bool UseStoreArgument,
    bool AutoLogin,
    string EmployeeNumber,
    string PasswordCipher,
    int WaitMilliseconds)
{
    public string StoreArgument => StoreNumber.ToString();
}
