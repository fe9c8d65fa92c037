/*
 * Binds a payload to a 32-byte machine key and a purpose label, and later checks a payload against
 * that binding. The payload itself is never stored: CreateEnvelope emits compact JSON holding only
 * the payload's SHA-256 and an HMAC-SHA256 tag. The caller keeps the payload and the envelope side
 * by side and hands both back to VerifyEnvelope with the same key and purpose. Both methods run
 * the same ValidateInputs and ComputeTag, so they tag identical purpose-prefixed bytes.
 * GenerateMachineKey supplies keys of the only accepted size.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvveVik.Application.DatabaseGuardian;

/// <summary>
/// Serialized as declared; since reading is case-sensitive, the property names must keep this exact
/// casing in stored envelopes.
/// </summary>
public sealed record DatabaseGuardianAuthenticationEnvelope(
    int SchemaVersion,
    string Purpose,
    string PayloadSha256,
    string HmacSha256);

public static class DatabaseGuardianAuthenticatedDocument
{
    /// <summary>
    /// Key size in bytes (256 bits); VerifyEnvelope also uses it as the digest length, because
    /// SHA-256 and HMAC-SHA256 both produce 32 bytes.
    /// </summary>
    public const int MachineKeyBytes = 32;
    /// <summary>
    /// Case-sensitive property matching and compact output, shared by writing and reading so both
    /// sides agree on the JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        WriteIndented = false
    };

    public static byte[] CreateEnvelope(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> machineKey, string purpose)
    {
        ValidateInputs(payload, machineKey, purpose);
        var payloadHash = SHA256.HashData(payload);
        var tag = ComputeTag(payload, machineKey, purpose);
        var envelope = new DatabaseGuardianAuthenticationEnvelope(
            SchemaVersion: 1,
            Purpose: purpose,
            PayloadSha256: Convert.ToHexString(payloadHash),
            HmacSha256: Convert.ToHexString(tag));
        // Convert.ToHexString writes uppercase hex, e.g. 64 characters per 32-byte digest.
        return JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions);
    }

    public static void VerifyEnvelope(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> envelopeBytes, ReadOnlySpan<byte> machineKey, string purpose)
    {
        // Inputs are checked before any parsing, so a wrong-size key or bad purpose fails the same
        // way on both sides.
        ValidateInputs(payload, machineKey, purpose);
        DatabaseGuardianAuthenticationEnvelope envelope;
        try
        {
            // A JSON null literal deserializes to null and is turned into the same
            // InvalidDataException type as every other failure here.
            envelope = JsonSerializer.Deserialize<DatabaseGuardianAuthenticationEnvelope>(envelopeBytes, JsonOptions)
                ?? throw new InvalidDataException("守护鉴权 envelope 为空。");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("守护鉴权 envelope 不是有效 JSON。", exception);
        }

        // The purpose must match ordinally, so an envelope made for one purpose is rejected for
        // another before any hashing.
        if (envelope.SchemaVersion != 1 || !string.Equals(envelope.Purpose, purpose, StringComparison.Ordinal))
        {
            throw new InvalidDataException("守护鉴权 envelope 的协议或用途不正确。");
        }

        byte[] expectedPayloadHash;
        byte[] expectedTag;
        try
        {
            // A missing field becomes an empty string, which decodes to an empty array and then
            // fails the length check below; hex decoding accepts either case.
            expectedPayloadHash = Convert.FromHexString(envelope.PayloadSha256 ?? string.Empty);
            expectedTag = Convert.FromHexString(envelope.HmacSha256 ?? string.Empty);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("守护鉴权 envelope 的摘要格式不正确。", exception);
        }

        if (expectedPayloadHash.Length != MachineKeyBytes || expectedTag.Length != MachineKeyBytes)
        {
            throw new InvalidDataException("守护鉴权 envelope 的摘要长度不正确。");
        }

        var actualPayloadHash = SHA256.HashData(payload);
        var actualTag = ComputeTag(payload, machineKey, purpose);
        // Both the plain hash and the keyed tag must agree, compared in fixed time; either
        // mismatch raises the same exception.
        if (!CryptographicOperations.FixedTimeEquals(expectedPayloadHash, actualPayloadHash)
            || !CryptographicOperations.FixedTimeEquals(expectedTag, actualTag))
        {
            throw new InvalidDataException("守护配置或恢复状态完整性校验失败。");
        }
    }

    public static byte[] GenerateMachineKey()
    {
        return RandomNumberGenerator.GetBytes(MachineKeyBytes);
    }

    /// <summary>
    /// The tag covers prefix plus payload, where the prefix is a fixed label, a NUL, the purpose
    /// and another NUL. Because the purpose is printable ASCII and cannot contain NUL, the trailing
    /// NUL fixes where the purpose ends. For example, purpose "config" and purpose "conf" with a
    /// payload starting "ig" yield different input bytes.
    /// </summary>
    private static byte[] ComputeTag(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> key, string purpose)
    {
        using var hmac = new HMACSHA256(key.ToArray());
        var prefix = Encoding.UTF8.GetBytes("LANLETO-SOLNETIX-DATABASE-GUARDIAN\0" + purpose + "\0");
        // The prefix and the payload are streamed into the HMAC without building one combined
        // buffer.
        hmac.TransformBlock(prefix, 0, prefix.Length, null, 0);
        var payloadBytes = payload.ToArray();
        hmac.TransformFinalBlock(payloadBytes, 0, payloadBytes.Length);
        // Wipes the temporary array copy of the payload once it has been hashed.
        CryptographicOperations.ZeroMemory(payloadBytes);
        return hmac.Hash ?? throw new CryptographicException("无法计算守护鉴权 HMAC。");
    }

    /// <summary>
    /// Requires a non-empty payload, a key of exactly 32 bytes, and a purpose of 1–128 characters,
    /// all in 0x21–0x7E. So "restore-state" passes, but "restore state" fails on its space.
    /// </summary>
    private static void ValidateInputs(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> key, string purpose)
    {
        if (payload.IsEmpty)
        {
            throw new InvalidDataException("守护鉴权 payload 不能为空。");
        }

        if (key.Length != MachineKeyBytes)
        {
            throw new InvalidDataException("守护机器密钥必须是 256 位。");
        }

        if (string.IsNullOrWhiteSpace(purpose) || purpose.Length > 128 || purpose.Any(character => character < 0x21 || character > 0x7E))
        {
            throw new InvalidDataException("守护鉴权 purpose 不正确。");
        }
    }
}
