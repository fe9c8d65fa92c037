using System.Security;

namespace EvveVik.Application.DTOs;

public enum AuthenticationMode
{
    Windows = 0,
    SqlServer = 1,
    WindowsAuthentication = Windows,
}

/// <summary>
/// 一次连接所需的全部信息。<paramref name="Password"/> 用 <see cref="SecureString"/> 而非 string：
/// 密码不进字符串池、用完可清零。
/// </summary>
public sealed record ConnectionParameters(
    string Server,
    string Database,
    AuthenticationMode AuthenticationMode,
    string? UserName,
    SecureString? Password,
    int TimeoutSeconds = 10);
