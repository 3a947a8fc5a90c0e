/*
 * Runs the diagnostics the first-run screen shows and records in the app state that the first run
 * has been seen, so the next start no longer opens the diagnostics screen.
 */
using FortuneKit.Application.Startup;

namespace FortuneKit.Diagnostics;

/// <summary>初回起動の自動診断を実行する。</summary>
public sealed class RunFirstDiagnosticsUseCase(IDiagnosticsService diagnostics, IAppStateStore appState)
{
    public DiagnosticsReport Execute()
    {
        var report = diagnostics.Run();
        appState.SetFirstRunCompleted(true);
        return report;
    }
}
