/*
 * Start-up pieces: the Gregorian calendar fix and the app state file.
 */
using System.Globalization;
using FortuneKit.Application.Startup;

namespace WesternAstroPro.Tests.Startup;

public class AppStartupTests
{
    [Fact]
    public void EnsureGregorianCalendarMakesJapaneseEraCultureFormatWesternYears()
    {
        // The lambda writes this and the test reads it after Join, which makes the thread's write
        // visible.
        string? formatted = null;
        var defaultCulture = CultureInfo.DefaultThreadCurrentCulture;
        var defaultUiCulture = CultureInfo.DefaultThreadCurrentUICulture;
        // A dedicated thread holds the era-calendar culture; the process defaults the fix sets are
        // put back before the test ends.
        var thread = new Thread(() =>
        {
            // With JapaneseCalendar set, "yyyy" would format the era year instead of 2024.
            var eras = new CultureInfo("ja-JP");
            eras.DateTimeFormat.Calendar = new JapaneseCalendar();
            // This sets only this thread's culture; the process defaults are saved outside the
            // thread.
            CultureInfo.CurrentCulture = eras;
            try
            {
                AppCulture.EnsureGregorianCalendar();
                // 2024/05/01 can only result if the fix switched the current culture's calendar
                // back to Gregorian.
                formatted = new DateTime(2024, 5, 1).ToString("yyyy/MM/dd", CultureInfo.CurrentCulture);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = defaultCulture;
                CultureInfo.DefaultThreadCurrentUICulture = defaultUiCulture;
            }
        });
        thread.Start();
        thread.Join();

        Assert.Equal("2024/05/01", formatted);
    }

    [Fact]
    public void AppStateRoundTripsThroughItsFile()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "sub", "app-state.json");
        var store = new JsonAppStateStore(path);
        // A missing file reads as defaults: no folder and both flags false.
        Assert.Null(store.GetLastPdfFolder());
        Assert.False(store.GetAskPdfLocationEachTime());
        Assert.False(store.GetFirstRunCompleted());

        store.SetLastPdfFolder(@"C:\Users\a\Documents\鑑定書");
        store.SetAskPdfLocationEachTime(true);
        store.SetFirstRunCompleted(true);

        // A second store on the same path proves the values went to the file and not just to
        // memory.
        var reread = new JsonAppStateStore(path);
        Assert.Equal(@"C:\Users\a\Documents\鑑定書", reread.GetLastPdfFolder());
        Assert.True(reread.GetAskPdfLocationEachTime());
        Assert.True(reread.GetFirstRunCompleted());
    }

    [Fact]
    public void CorruptAppStateFileReadsAsDefaultsAndIsReplacedOnTheNextChange()
    {
        using var temp = new TempFolder();
        var path = temp.File("app-state.json");
        // The JSON is cut off after the first property name, so it cannot be parsed.
        File.WriteAllText(path, "{\"LastPdfFolder\": ");
        var store = new JsonAppStateStore(path);
        Assert.Null(store.GetLastPdfFolder());
        Assert.False(store.GetFirstRunCompleted());

        // One change writes a whole new file; the old, broken content is lost, so LastPdfFolder
        // stays null.
        store.SetAskPdfLocationEachTime(true);

        Assert.True(new JsonAppStateStore(path).GetAskPdfLocationEachTime());
        Assert.Null(new JsonAppStateStore(path).GetLastPdfFolder());
    }
}
