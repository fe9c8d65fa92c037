/*
 * Treats the control guard as matching only when the configuration tokens are ordinally equal
 * (null counts as empty) and both the generation and the active flag are identical.
 */
using System;

namespace EvveVik.Application.DatabaseGuardian;

public static class DatabaseGuardianControlGuardHeartbeatPolicy
{
    public static bool MatchesExpectedState(
        string expectedConfigurationToken,
        long expectedGeneration,
        bool expectedActive,
        string actualConfigurationToken,
        long actualGeneration,
        bool actualActive)
    {
        return string.Equals(expectedConfigurationToken ?? string.Empty, actualConfigurationToken ?? string.Empty, StringComparison.Ordinal)
            && expectedGeneration == actualGeneration
            && expectedActive == actualActive;
    }
}
