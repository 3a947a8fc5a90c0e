/*
 * Declares the exception raised when a local-to-UTC conversion fails, and the record holding a
 * conversion's local and UTC results.
 */
namespace WesternAstroPro.Core.Astronomy;

/// <summary>
/// 現地時間→UTC変換が失敗した際に投げる。
/// </summary>
public sealed class TimeConversionException : Exception
{
    public TimeConversionException(string message) : base(message)
    {
    }
}

/// <summary>
/// 現地時間→UTC変換の結果。
/// </summary>
public sealed record UtcConversion(
    DateTimeOffset LocalDateTime,
    DateTimeOffset UtcDateTime,
    string TimeZoneId,
    int Fold);
