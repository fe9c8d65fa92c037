/*
 * Holds small gates for maintenance leases. A new lease is allowed only when no authenticated
 * lease is live, and host-upgrade resolution runs only when a journal exists and no live lease
 * does.
 */
using System;

namespace EvveVik.Application.DatabaseGuardian;

public static class DatabaseGuardianMaintenanceLeasePolicy
{
    public static bool CanCreate(bool existingAuthenticatedLeaseIsLive) =>
        !existingAuthenticatedLeaseIsLive;

    public static bool ShouldResolveInterruptedRecoveryHostUpgrade(
        bool upgradeJournalExists,
        bool authenticatedMaintenanceLeaseIsLive) =>
        upgradeJournalExists && !authenticatedMaintenanceLeaseIsLive;

    /// <summary>
    /// Clears only when both ids are non-blank and equal ignoring case.
    /// </summary>
    public static bool ShouldClear(string? storedTransactionId, string requestedTransactionId) =>
        !string.IsNullOrWhiteSpace(storedTransactionId) &&
        !string.IsNullOrWhiteSpace(requestedTransactionId) &&
        string.Equals(storedTransactionId, requestedTransactionId, StringComparison.OrdinalIgnoreCase);
}
