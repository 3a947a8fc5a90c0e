using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace WesternAstroPro.Application.Licensing;

/// <summary>
/// WesternAstroPro のライセンス判定。公開鍵は埋め込み済み。
/// </summary>
public static class WesternAstroLicensing
{
    /// <summary>
    /// アプリの公開鍵です（秘密鍵は含みません）。
    /// </summary>
    public const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPJYqiMwt7fVVeUiJ66YZyYZIwOZr
ZabTGQHIPUK5rNH81CjyhmYLtFZWrcUm7MuhxjQ0VUdO5kDeA75XkTfBRg==
-----END PUBLIC KEY-----
""";

    /// <summary>プレースホルダ公開鍵になっていない。</summary>
    public static bool HasRealPublicKey =>
        !PublicKeyPem.Contains("PLACEHOLDER_PUBLIC_KEY", StringComparison.Ordinal);
}
