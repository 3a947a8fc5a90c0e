/*
 * Seller-side commands for offline licensing. One command creates a P-256 key pair as PEM files.
 * The other two load that private key and sign tokens through LicenseService. IssueToken decodes a
 * customer's base64url JSON request into a license key and a machine hash, then binds the token to
 * that hash. GenerateBatch signs serial-numbered tokens bound to no machine and writes them as
 * TSV. Every message goes through Log, which appends it to a file in the temp folder and also
 * echoes it to the console.
 */
using System.Text;
using System.Text.Json;
using FortuneKit.Licensing;

namespace WesternAstroPro.Desktop;

// 販売者運用CLI（鍵生成・認証キー発行・汎用キー一括生成）。
internal static class LicenseCli
{
    public static void GenerateKeys(string dir)
    {
        // Creates the directory first if needed. Existing PEM files with the same names are
        // overwritten without prompting.
        Directory.CreateDirectory(Path.GetFullPath(dir));
        using var ecdsa = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        var privatePem = ecdsa.ExportPkcs8PrivateKeyPem();
        var publicPem = ecdsa.ExportSubjectPublicKeyInfoPem();
        var privatePath = Path.Combine(dir, "license-private-key.pem");
        var publicPath = Path.Combine(dir, "license-public-key.pem");
        File.WriteAllText(privatePath, privatePem);
        File.WriteAllText(publicPath, publicPem);
        Log("秘密鍵を書き出しました（販売者のみ保管・配布禁止）: " + privatePath);
        Log("公開鍵を書き出しました（アプリへ埋め込む）: " + publicPath);
        Log("");
        Log("=== 公開鍵PEM（WesternAstroLicensing.PublicKeyPem へ貼り付け）===");
        Log(publicPem);
    }

    public static void IssueToken(string privateKeyPath, string requestCode, string reason, string outPath)
    {
        // A validation failure only logs a message and returns, so the command ends normally
        // without throwing.
        if (string.IsNullOrWhiteSpace(privateKeyPath) || !File.Exists(privateKeyPath)) { Log("エラー: --key に秘密鍵PEMのパスを指定してください。"); return; }
        if (string.IsNullOrWhiteSpace(requestCode)) { Log("エラー: --request に顧客の申請コードを指定してください。"); return; }

        // No curve is given here because ImportFromPem takes the key and its parameters from the
        // PEM itself.
        using var ecdsa = System.Security.Cryptography.ECDsa.Create();
        ecdsa.ImportFromPem(File.ReadAllText(privateKeyPath));
        // A missing or non-string field comes back as an empty string and is passed on unchanged.
        // A malformed code throws from base64 or JSON parsing.
        var (licenseKey, machineHash) = DecodeRequest(requestCode.Trim());
        var licensing = new LicenseService();
        var token = licensing.IssueToken(licenseKey, new[] { machineHash }, ecdsa, reason: reason);
        if (!string.IsNullOrWhiteSpace(outPath))
        {
            File.WriteAllText(outPath, token.Compact);
            Log("認証キーを書き出しました: " + outPath);
        }
        Log("=== 認証キー（顧客へ返送）===");
        Log(token.Compact);
        Log("");
        Log($"対象マシンハッシュ: {machineHash} / ライセンスキー: {licenseKey} / 事由: {reason}");
    }

    public static void GenerateBatch(string privateKeyPath, int count, string outPath, string prefix)
    {
        if (string.IsNullOrWhiteSpace(privateKeyPath) || !File.Exists(privateKeyPath)) { Log("エラー: --key に秘密鍵PEMのパスを指定してください。"); return; }
        // Example: prefix "WA" with count 100 gives serials WA-00001 to WA-00100. D5 is only a
        // minimum width, so i = 100000 becomes WA-100000.
        if (count <= 0 || count > 100000) { Log("エラー: --count は1〜100000で指定してください。"); return; }

        using var ecdsa = System.Security.Cryptography.ECDsa.Create();
        ecdsa.ImportFromPem(File.ReadAllText(privateKeyPath));
        var licensing = new LicenseService();
        var rows = new List<string> { "serial\tlicense_key" };
        for (var i = 1; i <= count; i++)
        {
            var serial = $"{prefix}-{i:D5}";
            // An empty machine list leaves each token unbound to any PC.
            var token = licensing.IssueToken(serial, Array.Empty<string>(), ecdsa, reason: "batch");
            rows.Add(serial + "\t" + token.Compact);
        }
        // Without an output path, the TSV goes to the temp folder under a name stamped with local
        // date and time to the second.
        var path = string.IsNullOrWhiteSpace(outPath) ? Path.Combine(Path.GetTempPath(), $"license-keys-{DateTime.Now:yyyyMMdd_HHmmss}.tsv") : outPath;
        File.WriteAllText(path, string.Join(Environment.NewLine, rows) + Environment.NewLine);
        Log($"汎用ライセンスキーを {count} 個生成しました（PC非固定・完全オフラインで認証可）。");
        Log("書き出し先（TSV: 1列目=管理用シリアル, 2列目=お客様へ渡すキー）: " + path);
        Log("購入ごとに 2列目のキーを1個ずつコピーしてお渡しください。");
    }

    private static (string LicenseKey, string MachineHash) DecodeRequest(string requestCode)
    {
        var json = Encoding.UTF8.GetString(FromBase64Url(requestCode));
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var licenseKey = GetProp(root, "licenseKey", "LicenseKey");
        var machineHash = GetProp(root, "machineHash", "MachineHash");
        return (licenseKey, machineHash);
    }

    private static string GetProp(JsonElement root, params string[] names)
    {
        // Names are tried in order, so the camelCase property wins over the PascalCase one. A
        // property that exists but is not a string is skipped.
        foreach (var name in names)
            if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                return value.GetString() ?? "";
        return "";
    }

    private static byte[] FromBase64Url(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores stripped padding. A 10-character code leaves remainder 2, so two '=' are
        // appended; remainder 0 needs none.
        var padding = normalized.Length % 4;
        if (padding > 0) normalized += new string('=', 4 - padding);
        return Convert.FromBase64String(normalized);
    }

    private static void Log(string message)
    {
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "ziwei-license-cli.log"), message + Environment.NewLine);
        Console.WriteLine(message);
    }
}
