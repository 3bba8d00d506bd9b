using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System.Text;
using System.Text.Json;

namespace Workbench.Core.Licensing;

/// <summary>
/// A license: the exact payload bytes plus a P-256 signature over them. The
/// payload is carried as TEXT, not re-serialized JSON — the bytes that were
/// signed are the bytes this file holds.
/// </summary>
public sealed record LicenseFile(string PayloadText, byte[] Signature)
{
    private static readonly JsonSerializerOptions PayloadOptions = new() { WriteIndented = false };

    /// <summary>Parses the on-disk envelope {"payload": "...", "sig": "base64"}.</summary>
    public static bool TryParse(string? text, out LicenseFile? file)
    {
        file = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            // A leading byte order mark is stripped because JsonDocument.Parse rejects it in a
            // string.
            using var doc = JsonDocument.Parse(text.TrimStart('\uFEFF'));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            if (!doc.RootElement.TryGetProperty("payload", out var p) || p.ValueKind != JsonValueKind.String) return false;
            if (!doc.RootElement.TryGetProperty("sig", out var s) || s.ValueKind != JsonValueKind.String) return false;
            // The payload string is kept exactly as given, because the signature covers these
            // bytes.
            file = new LicenseFile(p.GetString()!, Convert.FromBase64String(s.GetString()!));
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException) { return false; }
    }

    /// <summary>The payload, if it parses and is well-formed.</summary>
    public bool TryReadPayload(out LicensePayload? payload)
    {
        payload = null;
        try
        {
            var parsed = JsonSerializer.Deserialize<LicensePayload>(PayloadText, PayloadOptions);
            // Only payloads passing IsWellFormed are returned; JSON "null" also yields false.
            if (parsed is null || !parsed.IsWellFormed()) return false;
            payload = parsed;
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>The kid the payload CLAIMS — used only to choose a key; the
    /// signature, checked under the chosen key, is what the claim must pass.</summary>
    internal string? ClaimedKid()
    {
        try
        {
            using var doc = JsonDocument.Parse(PayloadText);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("kid", out var kid)
                   && kid.ValueKind == JsonValueKind.String
                ? kid.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The on-disk text: {"payload": "...", "sig": "base64"}.</summary>
    public string ToJson() => JsonSerializer.Serialize(
        new { payload = PayloadText, sig = Convert.ToBase64String(Signature) },
        new JsonSerializerOptions { WriteIndented = true });

    /// <summary>Signs a payload with a P-256 private key — the issuing half of
    /// the scheme.</summary>
    public static LicenseFile Sign(LicensePayload payload, ECPrivateKeyParameters privateKey)
    {
        // The serialized text is kept as the payload, so the signed bytes are the stored bytes.
        var payloadJson = JsonSerializer.Serialize(payload, PayloadOptions);
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, privateKey);
        var bytes = Encoding.UTF8.GetBytes(payloadJson);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return new LicenseFile(payloadJson, signer.GenerateSignature());
    }
}
