/*
 * The licence use cases the app and the shell call: the manual (offline) request code that the
 * customer sends to the seller, activation with the token the seller returns, and the status read
 * at start. The request code is the base64url (no padding) of {"licenseKey","machineHash"}, the
 * form LicenseCli decodes.
 */
using System.Buffers.Text;
using System.Text.Json;

namespace FortuneKit.Licensing;

/// <summary>手動認証の申請コード。</summary>
public sealed record ManualActivationRequest(string RequestCode);

public sealed class CreateManualActivationRequestUseCase
{
    public ManualActivationRequest Execute(string licenseKey, string fingerprint) =>
        new(Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(
            new { licenseKey, machineHash = LicenseManager.HashFingerprint(fingerprint) })));
}

public sealed class ActivateLicenseUseCase(ILicenseManager manager)
{
    public LicenseStatus Execute(string token) => manager.Activate(token);
}

public sealed class GetLicenseStatusUseCase(ILicenseManager manager)
{
    public LicenseStatus Execute() => manager.GetStatus();
}
