/*
 * Keeps the app state in one JSON file (app-state.json in the app's data folder). A missing,
 * unreadable or corrupt file reads as the defaults: no last PDF folder, no asking each time and
 * the first run not yet completed. Each change rewrites the whole file, creating its folder.
 */
namespace FortuneKit.Application.Startup;

/// <summary>アプリ状態を JSON ファイルに保存する。</summary>
public sealed class JsonAppStateStore(string path) : IAppStateStore
{
    private sealed record AppState(string? LastPdfFolder = null, bool AskPdfLocationEachTime = false, bool FirstRunCompleted = false);

    private readonly Lock _gate = new();

    public string? GetLastPdfFolder() => Load().LastPdfFolder;

    public void SetLastPdfFolder(string folder) => Update(s => s with { LastPdfFolder = folder });

    public bool GetAskPdfLocationEachTime() => Load().AskPdfLocationEachTime;

    public void SetAskPdfLocationEachTime(bool askEachTime) => Update(s => s with { AskPdfLocationEachTime = askEachTime });

    public bool GetFirstRunCompleted() => Load().FirstRunCompleted;

    public void SetFirstRunCompleted(bool completed) => Update(s => s with { FirstRunCompleted = completed });

    private AppState Load()
    {
        lock (_gate)
        {
            return JsonFile.ReadOr(path, new AppState());
        }
    }

    private void Update(Func<AppState, AppState> change)
    {
        lock (_gate)
        {
            JsonFile.Write(path, change(Load()));
        }
    }
}
