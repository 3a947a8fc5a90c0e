/*
 * The start screen for a first run, an unactivated and an activated install.
 */
using System.Security.Cryptography;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;

namespace WesternAstroPro.Tests.Startup;

public class StartupRouteTests
{
    [Fact]
    public void RouteGoesFromDiagnosticsToActivationToDashboard()
    {
        using var temp = new TempFolder();
        // A fresh P-256 key pair acts as the seller: its public key goes to LicenseManager as PEM,
        // and its private key signs the token issued below, so that token verifies against the key
        // the manager holds.
        using var seller = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The licence token file and the app-state file both sit in the test's temp folder, so
        // every run starts with no licence and no recorded first run.
        var manager = new LicenseManager(new LicenseService(), seller.ExportSubjectPublicKeyInfoPem(), temp.File("license-premium.token"), null);
        var appState = new JsonAppStateStore(temp.File("app-state.json"));
        var route = new GetStartupRouteUseCase(appState, new GetLicenseStatusUseCase(manager));

        // The same route object is asked three times, and the assertion expects a different answer
        // each time, so Execute must read the app state and licence status afresh on every call.
        var firstRun = route.Execute();
        // Running the first diagnostics against the shared app-state store is what moves the next
        // route off Diagnostics.
        new RunFirstDiagnosticsUseCase(new DiagnosticsService(new SystemEnvironmentProbe("WesternAstroPro")), appState).Execute();
        var unactivated = route.Execute();
        var token = new LicenseService().IssueToken("PRO-LICENSE", [], seller, reason: "purchase").Compact;
        Assert.True(new ActivateLicenseUseCase(manager).Execute(token).IsActivated);
        var activated = route.Execute();
        // The first run shows the diagnostics even when the licence is already active.
        var activatedFirstRun = new GetStartupRouteUseCase(new JsonAppStateStore(temp.File("new-state.json")), new GetLicenseStatusUseCase(manager)).Execute();

        // The expected routes are paired in order with the four results above.
        Assert.Equal(
            [StartupRoute.Diagnostics, StartupRoute.Activation, StartupRoute.Dashboard, StartupRoute.Diagnostics],
            [firstRun, unactivated, activated, activatedFirstRun]);
    }
}
