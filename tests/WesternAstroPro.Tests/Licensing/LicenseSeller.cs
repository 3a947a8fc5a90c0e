/*
 * Test helper: a temporary seller folder holding a key pair that LicenseCli makes, as the seller
 * would, the tokens it issues, and the token path that activation saves to. LicenseCli logs to one
 * file in the temp folder, so the classes that use it share the "LicenseCli" collection.
 */
using FortuneKit.Licensing;
using WesternAstroPro.Desktop;

namespace WesternAstroPro.Tests.Licensing;

internal sealed class LicenseSeller : IDisposable
{
    public LicenseSeller() => LicenseCli.GenerateKeys(Dir);

    public string Dir { get; } = Directory.CreateTempSubdirectory("wap-lic-").FullName;
    public string PrivateKeyPath => Path.Combine(Dir, "license-private-key.pem");
    public string TokenPath => Path.Combine(Dir, "app", "license-premium.token");

    // The seller's public key, handed in the way App hands the embedded one.
    public LicenseManager Manager(Func<string>? machineFingerprint = null) =>
        new(new LicenseService(), File.ReadAllText(Path.Combine(Dir, "license-public-key.pem")), TokenPath, machineFingerprint);

    public string Issue(string requestCode)
    {
        var path = Path.Combine(Dir, "token.txt");
        LicenseCli.IssueToken(PrivateKeyPath, requestCode, "purchase", path);
        return File.ReadAllText(path);
    }

    // The fingerprint App's --license-request hashes.
    public static string RequestCode(string fingerprint = "") => new CreateManualActivationRequestUseCase()
        .Execute("PRO-LICENSE", fingerprint == "" ? Environment.MachineName + "|" + Environment.UserName : fingerprint).RequestCode;

    public void Dispose() => Directory.Delete(Dir, true);
}
