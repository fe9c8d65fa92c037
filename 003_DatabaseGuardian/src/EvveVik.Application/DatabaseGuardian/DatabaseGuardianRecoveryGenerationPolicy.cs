using System.Security.Cryptography;
using System.Text.Json;

namespace EvveVik.Application.DatabaseGuardian;

/// <summary>恢复代（LKG generation）的标识规则与 HMAC 封存的 active/previous 指针文件。</summary>
public static class DatabaseGuardianRecoveryGenerationPolicy
{
    public const string PointerPurpose = "guardian-recovery-pointer-v1";

    private sealed record PointerDocument(int SchemaVersion, string PayloadBase64, string AuthenticationBase64);

    public static bool IsValidGenerationId(string? generationId) =>
        generationId is { Length: 32 } && generationId.All(Uri.IsHexDigit);

    public static byte[] CreatePointerDocument(DatabaseGuardianRecoveryPointer pointer, byte[] machineKey)
    {
        ValidatePointer(pointer);
        var payload = JsonSerializer.SerializeToUtf8Bytes(pointer);
        var envelope = DatabaseGuardianAuthenticatedDocument.CreateEnvelope(payload, machineKey, PointerPurpose);
        return JsonSerializer.SerializeToUtf8Bytes(new PointerDocument(
            1, Convert.ToBase64String(payload), Convert.ToBase64String(envelope)));
    }

    public static DatabaseGuardianRecoveryPointer VerifyPointerDocument(byte[] document, byte[] machineKey)
    {
        PointerDocument wrapper;
        byte[] payload;
        byte[] envelope;
        try
        {
            wrapper = JsonSerializer.Deserialize<PointerDocument>(document)
                ?? throw new InvalidDataException("恢复代指针为空。");
            payload = Convert.FromBase64String(wrapper.PayloadBase64 ?? string.Empty);
            envelope = Convert.FromBase64String(wrapper.AuthenticationBase64 ?? string.Empty);
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new InvalidDataException("恢复代指针格式不正确。", exception);
        }

        if (wrapper.SchemaVersion != 1)
        {
            throw new InvalidDataException("恢复代指针协议版本不正确。");
        }

        DatabaseGuardianAuthenticatedDocument.VerifyEnvelope(payload, envelope, machineKey, PointerPurpose);
        DatabaseGuardianRecoveryPointer pointer;
        try
        {
            pointer = JsonSerializer.Deserialize<DatabaseGuardianRecoveryPointer>(payload)
                ?? throw new InvalidDataException("恢复代指针内容为空。");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("恢复代指针内容不是有效 JSON。", exception);
        }

        ValidatePointer(pointer);
        return pointer;
    }

    /// <summary>保留的恢复代：当前 active 与上一代 previous。</summary>
    public static ISet<string> GetRetainedGenerationIds(DatabaseGuardianRecoveryPointer pointer)
    {
        var retained = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { pointer.ActiveGenerationId };
        if (IsValidGenerationId(pointer.PreviousGenerationId))
        {
            retained.Add(pointer.PreviousGenerationId!);
        }

        return retained;
    }

    private static void ValidatePointer(DatabaseGuardianRecoveryPointer pointer)
    {
        ArgumentNullException.ThrowIfNull(pointer);
        if (pointer.SchemaVersion != 1 ||
            !IsValidGenerationId(pointer.ActiveGenerationId) ||
            (!string.IsNullOrEmpty(pointer.PreviousGenerationId) && !IsValidGenerationId(pointer.PreviousGenerationId)) ||
            string.Equals(pointer.ActiveGenerationId, pointer.PreviousGenerationId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("恢复代指针的协议或代标识不正确。");
        }
    }
}
