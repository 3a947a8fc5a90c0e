/*
 * Activation and licence status on this PC. Activate verifies a token against the public key
 * given by the app, checks that it is bound to no PC or to this PC's machine hash, and only then
 * saves it at the token path. GetStatus re-checks the saved token the same way at every start; with
 * no valid token the app runs as the trial. The machine hash is the uppercase hex SHA-256 of the
 * fingerprint "MachineName|UserName", the same text the request code is made from.
 */
using System.Security.Cryptography;
using System.Text;

namespace FortuneKit.Licensing;

/// <summary>ライセンス状態（IsActivated と画面・CLI に出す説明）。</summary>
public sealed record LicenseStatus(bool IsActivated, string Detail);

public interface ILicenseManager
{
    LicenseStatus GetStatus();

    LicenseStatus Activate(string token);
}

/// <summary>認証キーの検証・保存と起動時の状態判定。</summary>
public sealed class LicenseManager : ILicenseManager
{
    private const string TrialDetail = "体験版（未認証）";

    private readonly ILicenseService _service;
    private readonly string _publicKeyPem;
    private readonly string _tokenPath;
    private readonly Func<string> _machineFingerprint;

    /// <summary>machineFingerprint が null ならこのPCの指紋（MachineFingerprint）を使う。</summary>
    public LicenseManager(ILicenseService service, string publicKeyPem, string tokenPath, Func<string>? machineFingerprint)
    {
        _service = service;
        _publicKeyPem = publicKeyPem;
        _tokenPath = tokenPath;
        _machineFingerprint = machineFingerprint ?? (() => MachineFingerprint);
    }

    /// <summary>申請コードと認証が使うこのPCの指紋。</summary>
    public static string MachineFingerprint => Environment.MachineName + "|" + Environment.UserName;

    internal static string HashFingerprint(string fingerprint) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)));

    public LicenseStatus GetStatus()
    {
        if (!File.Exists(_tokenPath)) return new(false, TrialDetail);
        var status = Check(File.ReadAllText(_tokenPath));
        return status.IsActivated ? status : new(false, TrialDetail + "：" + status.Detail);
    }

    public LicenseStatus Activate(string token)
    {
        var status = Check(token);
        if (status.IsActivated)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_tokenPath))!);
            File.WriteAllText(_tokenPath, token.Trim());
        }
        return status;
    }

    private LicenseStatus Check(string compact)
    {
        using var publicKey = ECDsa.Create();
        publicKey.ImportFromPem(_publicKeyPem);
        var token = _service.Verify(compact, publicKey);
        if (token is null)
            return new(false, "認証キーを確認できません（署名が一致しないか、内容が改変されています）。");
        if (token.MachineHashes.Count > 0 && !token.MachineHashes.Contains(HashFingerprint(_machineFingerprint())))
            return new(false, "この認証キーは別のPC向けに発行されています。このPCの申請コードで発行を依頼してください。");
        return new(true, $"認証済み（ライセンスキー: {token.LicenseKey}）");
    }
}
