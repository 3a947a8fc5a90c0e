/*
 * The birth dates a trial (unactivated) user may enter. The window spans 1980 to 1999, which holds
 * both sample subjects the app uses (1985/06/15 and 1990/02/03); the default date is the first of
 * them, the subject of the app's sample reading. The texts name the window in yyyy/MM/dd.
 */
using System.Globalization;

namespace FortuneKit.Licensing;

/// <summary>体験版で入力できる生年月日の範囲。</summary>
public static class TrialInputPolicy
{
    public static readonly DateOnly WindowStart = new(1980, 1, 1);
    public static readonly DateOnly WindowEnd = new(1999, 12, 31);
    public static readonly DateOnly DefaultDate = new(1985, 6, 15);

    private static readonly string Range = string.Create(CultureInfo.InvariantCulture, $"{WindowStart:yyyy/MM/dd}〜{WindowEnd:yyyy/MM/dd}");

    public static readonly string RangeNotice = $"体験版で入力できる生年月日は {Range} の範囲です。";
    public static readonly string OutOfRangeMessage = $"体験版では {Range} 生まれの方のみ鑑定できます。製品版ではすべての生年月日を入力できます。";

    public static bool IsAllowed(DateOnly birthDate) => birthDate >= WindowStart && birthDate <= WindowEnd;
}
