/*
 * Picks the first screen at start: the first-run diagnostics until they have been run once, then
 * the activation screen while the licence is not activated, else the dashboard. An app that allows
 * trial use may send the unactivated user on to its trial start screen instead.
 */
using FortuneKit.Licensing;

namespace FortuneKit.Application.Startup;

/// <summary>起動時に開く画面。</summary>
public enum StartupRoute
{
    Diagnostics,
    Activation,
    Dashboard,
}

/// <summary>起動時に開く画面を決める。</summary>
public sealed class GetStartupRouteUseCase(IAppStateStore appState, GetLicenseStatusUseCase licenseStatus)
{
    public StartupRoute Execute() =>
        !appState.GetFirstRunCompleted() ? StartupRoute.Diagnostics
        : !licenseStatus.Execute().IsActivated ? StartupRoute.Activation
        : StartupRoute.Dashboard;
}
