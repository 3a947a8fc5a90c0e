/*
 * Keeps dates in the Western (Gregorian) calendar. A Japanese Windows set to show Japanese eras
 * gives the ja-JP culture the Japanese calendar, so "yyyy" would print the era year (令和 6 as
 * "0006"). EnsureGregorianCalendar swaps such a calendar for the Gregorian one in the current and
 * UI cultures of the calling thread and makes them the default for every later thread.
 */
using System.Globalization;

namespace FortuneKit.Application.Startup;

/// <summary>アプリ全体の日付を西暦（グレゴリオ暦）で表示させる。</summary>
public static class AppCulture
{
    public static void EnsureGregorianCalendar()
    {
        var culture = WithGregorianCalendar(CultureInfo.CurrentCulture);
        var uiCulture = WithGregorianCalendar(CultureInfo.CurrentUICulture);
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = uiCulture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
    }

    private static CultureInfo WithGregorianCalendar(CultureInfo culture)
    {
        if (culture.DateTimeFormat.Calendar is GregorianCalendar)
        {
            return culture;
        }

        var clone = (CultureInfo)culture.Clone();
        // The culture's own Gregorian variant keeps its localized names; any Gregorian one will do.
        clone.DateTimeFormat.Calendar = culture.OptionalCalendars.OfType<GregorianCalendar>().FirstOrDefault() ?? new GregorianCalendar();
        return clone;
    }
}
