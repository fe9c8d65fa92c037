/*
 * Holds the fixed production release key and hands out its SPKI bytes only for the matching key
 * id. It checks again that the SHA-256 of the decoded bytes, written as uppercase hex, equals that
 * id.
 */
namespace EvveVik.Application.DatabaseGuardian;

/// <summary>
/// 正式发布公钥的 SPKI 指纹即密钥 id，取出公钥时会重新核对。
/// </summary>
public static class DatabaseGuardianReleaseAuthorization
{
    public const string ProductName = "示例工具箱";
    public const string SignatureAlgorithm = "RSA-3072-SHA256-PKCS1";
    /// <summary>
    /// The id is compared ordinally, so it must be in the uppercase hex form that
    /// Convert.ToHexString produces.
    /// </summary>
    public const string ProductionKeyId =
        "38B15CA042D85875D163CC795E5059C33990C59794671380FDF36E8105977AEC";
    public const string ProductionPublicKeySpkiBase64 =
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAk4IoNjYdZWFw/Fm0mFZ7zB4L" +
        "JOuDR4AwTB3PQjTv4pQuVR/nbeIwCrE7jB4tIfNEg0Qacl4fd5JvFkqU3uCZki0R/OrB" +
        "1mQubTItMjbpDaZiPPuJoREO7TMgqEADygKpsZnivXaw2j2vWr32K8fDXVSrs4q7/Jen" +
        "070VJsqgPbNfwpg1Jng+0ASfF8pt9HY5H3/zVVaxMaL75L2KMJmlHOz44VDRso63kIyb" +
        "maH/Wg5iQHm+VeNnvXPBVv3Azaw6M66EDN/mLPmAw+1dOnRFE1dCUPP+Q6SOnfYwmeJW" +
        "nTWj/kRDj1tKWKQRJqsQMI+IpJRFXgZ6/yUNSWKcLTgoT81KSgIUMFgmqWXlZSx0xcEQ" +
        "BxSyuylGBaKs4O1WZBFaBXju4LOtHy0nyjtPvbcrp4cWJtHxitnoyFnGc4esQfMA9r09" +
        "UhXK+u0UmMFAxqAtes2Fd91q/p62weNhQBi6j6hke5h9KJaBRXDZLBayH/mpumjKbvY3" +
        "+hfeFyRGpc0NAgMBAAE=";

    public static bool TryGetProductionPublicKey(string keyId, out byte[] subjectPublicKeyInfo)
    {
        // The output is set to empty first, so a rejected key id returns false with an empty array
        // and never null.
        subjectPublicKeyInfo = [];
        // A lowercase spelling of the id, or any other id, is refused here without decoding
        // anything.
        if (!string.Equals(keyId, ProductionKeyId, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(ProductionPublicKeySpkiBase64))
            return false;

        try
        {
            subjectPublicKeyInfo = Convert.FromBase64String(ProductionPublicKeySpkiBase64);
            // Recomputing the hash ties the returned bytes to the id, so an edited key constant
            // fails here instead of being accepted.
            return subjectPublicKeyInfo.Length > 0
                && string.Equals(
                    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(subjectPublicKeyInfo)),
                    ProductionKeyId,
                    StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            // Malformed base64 makes FromBase64String throw, and the result becomes false with an
            // empty output.
            subjectPublicKeyInfo = [];
            return false;
        }
    }
}
