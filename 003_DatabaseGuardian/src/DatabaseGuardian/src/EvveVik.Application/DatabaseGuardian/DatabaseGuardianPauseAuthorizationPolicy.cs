/*
 * Compares the SHA-256 hash of a file's current contents with an expected hex digest. It returns
 * false rather than throwing for malformed input or for the listed file and path errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace EvveVik.Application.DatabaseGuardian;

/// <summary>
/// Checks that an executable image at an absolute path hashes to the expected
/// SHA-256 value before a pause authorization is accepted.
/// </summary>
public static class DatabaseGuardianPauseAuthorizationPolicy
{
    public static bool IsAuthorizedExecutableImage(
        string expectedSha256,
        string actualPath)
    {
        // The digest must be exactly 64 hex characters in either case, and the path must be fully
        // qualified; anything else is refused before the file is opened.
        if (string.IsNullOrWhiteSpace(expectedSha256) ||
            string.IsNullOrWhiteSpace(actualPath) ||
            !Path.IsPathFullyQualified(actualPath) ||
            expectedSha256.Length != 64 ||
            expectedSha256.Any(static character => !Uri.IsHexDigit(character)))
        {
            return false;
        }

        try
        {
            var raw = Convert.FromHexString(expectedSha256);
            // Read sharing lets other readers open the file but keeps writers out while the hash
            // is computed.
            var option = new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read,
                Options = FileOptions.SequentialScan,
            };
            using var stream = new FileStream(actualPath, option);
            var actual = SHA256.HashData(stream);
            // A constant-time comparison, so the time taken does not depend on how many leading
            // bytes match.
            return CryptographicOperations.FixedTimeEquals(raw, actual);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            NotSupportedException or
            PathTooLongException or
            IOException or
            UnauthorizedAccessException or
            FormatException)
        {
            return false;
        }
    }
}
