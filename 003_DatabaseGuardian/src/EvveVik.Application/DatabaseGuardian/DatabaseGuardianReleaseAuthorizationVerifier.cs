using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvveVik.Application.DatabaseGuardian;

/// <summary>
/// 核验正式发布授权：RSA-3072-SHA256-PKCS1 签名的 payload 必须绑定产品、密钥、
/// 不低于已封存序号的发布序号，以及候选程序的整文件长度与 SHA-256。
/// </summary>
public static class DatabaseGuardianReleaseAuthorizationVerifier
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static DatabaseGuardianVerifiedRelease VerifyProductionCandidate(
        string executablePath,
        string envelopeJson,
        long minimumSequence)
    {
        if (string.IsNullOrWhiteSpace(envelopeJson) ||
            Encoding.UTF8.GetByteCount(envelopeJson) > DatabaseGuardianOfficialReleasePolicy.MaximumAuthorizationBytes)
        {
            throw new InvalidDataException("发布授权为空或超过大小上限。");
        }

        DatabaseGuardianReleaseEnvelope envelope;
        byte[] payloadBytes;
        byte[] signature;
        DatabaseGuardianReleasePayload payload;
        try
        {
            envelope = JsonSerializer.Deserialize<DatabaseGuardianReleaseEnvelope>(envelopeJson, JsonOptions)
                ?? throw new InvalidDataException("发布授权为空。");
            payloadBytes = Convert.FromBase64String(envelope.PayloadBase64 ?? string.Empty);
            signature = Convert.FromBase64String(envelope.SignatureBase64 ?? string.Empty);
            payload = JsonSerializer.Deserialize<DatabaseGuardianReleasePayload>(payloadBytes, JsonOptions)
                ?? throw new InvalidDataException("发布授权 payload 为空。");
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new InvalidDataException("发布授权格式不正确。", exception);
        }

        if (envelope.SchemaVersion != 1 ||
            !string.Equals(envelope.Algorithm, DatabaseGuardianReleaseAuthorization.SignatureAlgorithm, StringComparison.Ordinal))
        {
            throw new InvalidDataException("发布授权协议或签名算法不正确。");
        }

        if (!DatabaseGuardianReleaseAuthorization.TryGetProductionPublicKey(payload.KeyId, out var spki))
        {
            throw new InvalidDataException("发布授权使用了未知的签名密钥。");
        }

        using (var rsa = RSA.Create())
        {
            rsa.ImportSubjectPublicKeyInfo(spki, out _);
            if (rsa.KeySize != 3072 ||
                !rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                throw new InvalidDataException("发布授权 RSA 签名无效。");
            }
        }

        if (!string.Equals(payload.Product, DatabaseGuardianReleaseAuthorization.ProductName, StringComparison.Ordinal))
        {
            throw new InvalidDataException("发布授权不属于本产品。");
        }

        if (payload.Sequence < minimumSequence || payload.Sequence <= 0)
        {
            throw new InvalidDataException($"发布授权序号 {payload.Sequence} 低于已封存序号 {minimumSequence}，拒绝回退。");
        }

        var file = new FileInfo(executablePath);
        if (!file.Exists || file.Length != payload.ExecutableLength)
        {
            throw new InvalidDataException("候选程序不存在或长度与发布授权不一致。");
        }

        string wholeFileSha256;
        using (var stream = new FileStream(executablePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            wholeFileSha256 = Convert.ToHexString(SHA256.HashData(stream));
        }

        if (!string.Equals(wholeFileSha256, payload.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("候选程序 SHA-256 与发布授权不一致。");
        }

        return new DatabaseGuardianVerifiedRelease(payload, wholeFileSha256);
    }
}
