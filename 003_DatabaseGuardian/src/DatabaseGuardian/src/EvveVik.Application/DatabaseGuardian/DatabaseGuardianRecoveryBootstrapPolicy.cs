namespace EvveVik.Application.DatabaseGuardian;

/// <summary>
/// Gates the boot-time recovery hook on the main service's security lock.
/// </summary>
public static class DatabaseGuardianRecoveryBootstrapPolicy
{
    public static bool ShouldRunRecovery(bool mainServiceSecurityLocked) =>
        mainServiceSecurityLocked;
}
