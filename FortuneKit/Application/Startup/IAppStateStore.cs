/*
 * Small pieces of app state kept between runs: the folder the last PDF went to, whether the user
 * wants to pick a folder for every PDF, and whether the first-run diagnostics have been shown.
 */
namespace FortuneKit.Application.Startup;

/// <summary>起動をまたいで保持するアプリ状態。</summary>
public interface IAppStateStore
{
    string? GetLastPdfFolder();
    void SetLastPdfFolder(string folder);
    bool GetAskPdfLocationEachTime();
    void SetAskPdfLocationEachTime(bool askEachTime);
    bool GetFirstRunCompleted();
    void SetFirstRunCompleted(bool completed);
}
