/*
 * The practitioner's own details printed on reports and cards: the practitioner's name, the brand
 * (shop or service name), the disclaimer shown at the end of each report, and the accent colour
 * of the brand as a #RRGGBB hex string. It is saved as JSON by the practitioner profile store.
 */
namespace FortuneKit.Application.Operations;

/// <summary>鑑定者プロフィール（帳票・カードの署名欄に使う）。</summary>
public sealed record PractitionerProfile(string PractitionerName, string Brand, string Disclaimer, string AccentColorHex);
