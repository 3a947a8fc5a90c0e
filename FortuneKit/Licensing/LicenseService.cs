/*
 * Offline licence tokens. A token is "payload.signature": the payload is the base64url (no padding)
 * of a camelCase JSON object {licenseKey, machineHashes, reason}, and the signature is ECDSA P-256
 * over SHA-256 of the payload text, IEEE P1363 form, also base64url. An empty machineHashes list
 * means the token is valid on any PC. Only the seller, who holds the private key, issues tokens
 * (LicenseCli); the app verifies them with the embedded public key.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FortuneKit.Licensing;

/// <summary>署名済みライセンストークン（Compact が顧客へ渡す認証キー）。</summary>
public sealed record LicenseToken(string LicenseKey, IReadOnlyList<string> MachineHashes, string Reason)
{
    [JsonIgnore]
    public string Compact { get; init; } = "";
}

/// <summary>トークンの発行（販売者）と検証（アプリ）。</summary>
public interface ILicenseService
{
    LicenseToken IssueToken(string licenseKey, IEnumerable<string> machineHashes, ECDsa signingKey, string reason);

    /// <summary>署名が公開鍵と一致すればトークンを、形式違い・別の鍵・改変なら null を返す。</summary>
    LicenseToken? Verify(string compact, ECDsa publicKey);
}

public sealed class LicenseService : ILicenseService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public LicenseToken IssueToken(string licenseKey, IEnumerable<string> machineHashes, ECDsa signingKey, string reason)
    {
        var token = new LicenseToken(licenseKey, machineHashes.ToArray(), reason);
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(token, Json));
        var signature = signingKey.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256);
        return token with { Compact = payload + "." + Base64Url.EncodeToString(signature) };
    }

    public LicenseToken? Verify(string compact, ECDsa publicKey)
    {
        var parts = compact.Trim().Split('.');
        if (parts.Length != 2) return null;
        try
        {
            // The payload is read only after its signature matches.
            if (!publicKey.VerifyData(Encoding.ASCII.GetBytes(parts[0]), Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256)) return null;
            return JsonSerializer.Deserialize<LicenseToken>(Base64Url.DecodeFromChars(parts[0]), Json) is { } token
                ? token with { Compact = compact.Trim() }
                : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
