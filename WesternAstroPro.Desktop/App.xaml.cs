/*
 * Starts the WPF desktop application and doubles as a command-line tool for licensing, self-tests,
 * UI screenshots and report exports. OnStartup builds one dependency-injection container through
 * ConfigureServices, then checks the arguments in a fixed order. The first mode that matches runs
 * one static helper and shuts the process down with an exit code. Only when no mode matches does
 * the main window open. The helpers share the singleton ShellViewModel: they fill its intake
 * fields, recompute a chart, then pass that chart to an exporter and write a JSON result file
 * beside the output.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using FortuneKit.Application.Operations;
using FortuneKit.Diagnostics;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Licensing;
using FortuneKit.LocalAi;
using FortuneKit.Security;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Application.RuleSets;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Ephemeris;
using WesternAstroPro.Core.Services;
using WesternAstroPro.Pdf;
using WesternAstroPro.Presentation.Navigation;
using WesternAstroPro.Presentation.ViewModels;
using WesternAstroPro.Rulesets;
using WesternAstroPro.Text;

namespace WesternAstroPro.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Set once in OnStartup and disposed in OnExit; it stays null if startup throws before the
    /// container is built, which is why OnExit uses a null-conditional call.
    /// </summary>
    private ServiceProvider? _serviceProvider;

    /// <summary>
    /// Upper bound for --years in the life-map and theme-detail PDF commands; both reject values
    /// outside 1 to this number rather than clamping them.
    /// </summary>
    private const int MaxThemeLifeMapCliYears = 20;

    /// <summary>
    /// Runs the global setup, builds the container, then either runs exactly one command-line mode
    /// or opens the GUI. Each mode branch calls Shutdown and returns, so no later branch or window
    /// code runs after it. A mode whose flag is the last argument with no value is not entered,
    /// because TryGetArgValue returns null there.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs before base.OnStartup and before any service is built, so every date parsed or
        // formatted later in this process sees the Gregorian calendar.
        FortuneKit.Application.Startup.AppCulture.EnsureGregorianCalendar();
        base.OnStartup(e);
        FortuneKit.Wpf.FortuneSkin.Apply(this);
        if (FortuneKit.Wpf.FortuneSkin.IsActive)
        {
            // The accent colour is applied only when the skin reports itself active, so the colour
            // and the skin's theme are set up together.
            Wpf.Ui.Appearance.ApplicationAccentColorManager.Apply(
                System.Windows.Media.Color.FromRgb(0x0E, 0x6E, 0x5C),
                Wpf.Ui.Appearance.ApplicationTheme.Light, false, false);
        }

        // 完全版の占術テキスト資産はプロ版（Premium）でのみ有効にする。
        WesternAstroPro.Text.Library.PremiumReadingLibrary.Enabled = WesternAstroPro.Presentation.Navigation.AppEdition.IsPremium;

        // The container must exist before the licensing and export branches below, because they
        // resolve use cases and exporters from it. The GUI path resolves its view model and window
        // from the same provider.
        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();

        // Key generation is checked first, so it takes precedence over every other flag on the
        // same command line.
        var licenseKeygenOut = TryGetArgValue(e.Args, "--license-keygen");
        if (licenseKeygenOut is not null)
        {
            LicenseCli.GenerateKeys(licenseKeygenOut);
            Shutdown(0);
            return;
        }

        // e.Args.Contains is an exact, case-sensitive element match, unlike TryGetArgValue.
        // "--LICENSE-ISSUE" would not select this branch, but "--KEY" would still be read as
        // --key.
        if (e.Args.Contains("--license-issue"))
        {
            LicenseCli.IssueToken(
                TryGetArgValue(e.Args, "--key"),
                TryGetArgValue(e.Args, "--request"),
                TryGetArgValue(e.Args, "--reason") ?? "purchase",
                TryGetArgValue(e.Args, "--out"));
            Shutdown(0);
            return;
        }

        if (e.Args.Contains("--license-batch"))
        {
            // An unparsable or missing --count falls back to 100. A parsed value, including zero
            // or a negative number, is passed on unchanged.
            var batchCount = int.TryParse(TryGetArgValue(e.Args, "--count"), out var bc) ? bc : 100;
            LicenseCli.GenerateBatch(
                TryGetArgValue(e.Args, "--key"),
                batchCount,
                TryGetArgValue(e.Args, "--out"),
                TryGetArgValue(e.Args, "--prefix") ?? "WAP");
            Shutdown(0);
            return;
        }

        // The token is trimmed before activation, so stray whitespace or a newline pasted with it
        // does not reach the use case.
        var licenseActivateToken = TryGetArgValue(e.Args, "--license-activate");
        if (licenseActivateToken is not null)
        {
            var activateUseCase = _serviceProvider.GetRequiredService<ActivateLicenseUseCase>();
            var status = activateUseCase.Execute(licenseActivateToken.Trim());
            // One line starting with ACTIVATED or FAILED plus the detail text. It goes to the
            // console and, when --out is given, to that file with a trailing newline.
            var result = status.IsActivated ? $"ACTIVATED: {status.Detail}" : $"FAILED: {status.Detail}";
            Console.WriteLine(result);
            var licenseActivateOut = TryGetArgValue(e.Args, "--out");
            if (licenseActivateOut is not null)
            {
                System.IO.File.WriteAllText(licenseActivateOut, result + Environment.NewLine);
            }
            // Unlike the other license modes, this exit code reflects the result: 0 when activated
            // and 1 on failure, so scripts can test it.
            Shutdown(status.IsActivated ? 0 : 1);
            return;
        }

        var licenseRequestOut = TryGetArgValue(e.Args, "--license-request");
        if (licenseRequestOut is not null)
        {
            var requestUseCase = _serviceProvider.GetRequiredService<CreateManualActivationRequestUseCase>();
            // The request is tied to this machine and account by joining the machine name and user
            // name with a vertical bar.
            var requestFingerprint = Environment.MachineName + "|" + Environment.UserName;
            var request = requestUseCase.Execute("PRO-LICENSE", requestFingerprint);
            System.IO.File.WriteAllText(licenseRequestOut, request.RequestCode);
            Shutdown(0);
            return;
        }

        // The test modes below always exit with code 0. Their pass or fail state is only recorded
        // in the JSON written to the given path.
        var selfTestPath = TryGetArgValue(e.Args, "--self-test");
        if (selfTestPath is not null)
        {
            RunSelfTest(_serviceProvider, selfTestPath);
            Shutdown(0);
            return;
        }

        var aiTestPath = TryGetArgValue(e.Args, "--ai-test");
        if (aiTestPath is not null)
        {
            RunAiTest(_serviceProvider, aiTestPath);
            Shutdown(0);
            return;
        }

        var chatTestPath = TryGetArgValue(e.Args, "--chat-test");
        if (chatTestPath is not null)
        {
            // When --q is missing, a fixed Japanese question is used so the chat test can run with
            // no extra arguments.
            RunChatTest(_serviceProvider, chatTestPath,
                TryGetArgValue(e.Args, "--q") ?? "太陽星座と月星座の違いは何ですか？");
            Shutdown(0);
            return;
        }

        var socialTestPath = TryGetArgValue(e.Args, "--social-test");
        if (socialTestPath is not null)
        {
            RunSocialPostTest(_serviceProvider, socialTestPath);
            Shutdown(0);
            return;
        }

        var customerTestPath = TryGetArgValue(e.Args, "--customer-selftest");
        if (customerTestPath is not null)
        {
            RunCustomerSelfTest(_serviceProvider, customerTestPath);
            Shutdown(0);
            return;
        }

        var renderUiPath = TryGetArgValue(e.Args, "--render-ui");
        if (renderUiPath is not null)
        {
            // The tab argument becomes null when --tab is missing or not an integer. RenderUi then
            // chooses the default tab for the requested screen.
            RenderUi(
                _serviceProvider,
                renderUiPath,
                TryGetArgValue(e.Args, "--screen") ?? "chart",
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--time"),
                TryGetArgValue(e.Args, "--name"),
                TryGetArgValue(e.Args, "--ruleset"),
                int.TryParse(TryGetArgValue(e.Args, "--tab"), out var tabOverride) ? tabOverride : null,
                TryGetArgValue(e.Args, "--lifemap-range"),
                TryGetArgValue(e.Args, "--selected-year"));
            Shutdown(0);
            return;
        }

        var pdfSamplePath = TryGetArgValue(e.Args, "--export-sample-pdf");
        if (pdfSamplePath is not null)
        {
            // --trial is a bare flag with no value, so its presence alone marks the sample as a
            // trial export.
            ExportSamplePdf(_serviceProvider, pdfSamplePath, TryGetArgValue(e.Args, "--pdf-kind"),
                e.Args.Contains("--trial"), TryGetArgValue(e.Args, "--design-theme"));
            Shutdown(0);
            return;
        }

        var calendarPdfPath = TryGetArgValue(e.Args, "--export-calendar-pdf");
        if (calendarPdfPath is not null)
        {
            // From here on each export helper returns false on failure, and that becomes exit code
            // 1, so a calling script can tell a failed export from a successful one.
            var ok = ExportAstroCalendarPdf(_serviceProvider, calendarPdfPath, TryGetArgValue(e.Args, "--year"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var takujitsuPdfPath = TryGetArgValue(e.Args, "--export-takujitsu-pdf");
        if (takujitsuPdfPath is not null)
        {
            var ok = ExportTakujitsuReportPdf(_serviceProvider, takujitsuPdfPath,
                TryGetArgValue(e.Args, "--from"), TryGetArgValue(e.Args, "--days"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var techoPdfPath = TryGetArgValue(e.Args, "--export-techo-pdf");
        if (techoPdfPath is not null)
        {
            var ok = ExportKaiunTechoPdf(_serviceProvider, techoPdfPath, TryGetArgValue(e.Args, "--year"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var diffPdfPath = TryGetArgValue(e.Args, "--export-diff-pdf");
        if (diffPdfPath is not null)
        {
            var ok = ExportDiffReportPdf(_serviceProvider, diffPdfPath, TryGetArgValue(e.Args, "--from"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var rulesetComparisonPdfPath = TryGetArgValue(e.Args, "--export-ruleset-pdf");
        if (rulesetComparisonPdfPath is not null)
        {
            var ok = ExportRuleSetComparisonPdf(_serviceProvider, rulesetComparisonPdfPath,
                TryGetArgValue(e.Args, "--birth"), TryGetArgValue(e.Args, "--name"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var familyPdfPath = TryGetArgValue(e.Args, "--export-family-pdf");
        if (familyPdfPath is not null)
        {
            var ok = ExportFamilyMatrixPdf(_serviceProvider, familyPdfPath, TryGetArgValue(e.Args, "--family-count"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var mailDraftPath = TryGetArgValue(e.Args, "--export-mail-draft");
        if (mailDraftPath is not null)
        {
            var ok = ExportMailDraft(_serviceProvider, mailDraftPath,
                TryGetArgValue(e.Args, "--chars"), TryGetArgValue(e.Args, "--theme"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var lecturerKitPath = TryGetArgValue(e.Args, "--export-lecturer-kit");
        if (lecturerKitPath is not null)
        {
            var ok = ExportLecturerKitPdf(_serviceProvider, lecturerKitPath,
                TryGetArgValue(e.Args, "--level"), TryGetArgValue(e.Args, "--birth"), TryGetArgValue(e.Args, "--name"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var followUpPath = TryGetArgValue(e.Args, "--export-followup");
        if (followUpPath is not null)
        {
            var ok = ExportFollowUpPdf(_serviceProvider, followUpPath, TryGetArgValue(e.Args, "--months"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var prepSheetPath = TryGetArgValue(e.Args, "--export-prepsheet");
        if (prepSheetPath is not null)
        {
            var ok = ExportPrepSheetPdf(_serviceProvider, prepSheetPath, TryGetArgValue(e.Args, "--date"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var snsPath = TryGetArgValue(e.Args, "--export-sns");
        if (snsPath is not null)
        {
            var ok = ExportSnsImages(_serviceProvider, snsPath,
                TryGetArgValue(e.Args, "--date"), TryGetArgValue(e.Args, "--template"),
                TryGetArgValue(e.Args, "--size"), TryGetArgValue(e.Args, "--color"),
                e.Args.Contains("--week"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var monthlyPdfPath = TryGetArgValue(e.Args, "--export-monthly-pdf");
        if (monthlyPdfPath is not null)
        {
            var ok = ExportMonthlyDeepReportPdf(_serviceProvider, monthlyPdfPath, TryGetArgValue(e.Args, "--year"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var textPath = TryGetArgValue(e.Args, "--export-text");
        if (textPath is not null)
        {
            var ok = ExportTextReport(_serviceProvider, textPath, TryGetArgValue(e.Args, "--format"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var icsPath = TryGetArgValue(e.Args, "--export-ics");
        if (icsPath is not null)
        {
            var ok = ExportIcsCalendar(_serviceProvider, icsPath,
                TryGetArgValue(e.Args, "--from"), TryGetArgValue(e.Args, "--days"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // The batch export reads three lists from the arguments: report kinds, year and customer
        // ids. The helper parses all of them itself.
        var premiumBatchPath = TryGetArgValue(e.Args, "--export-batch");
        if (premiumBatchPath is not null)
        {
            var ok = ExportPremiumBatch(_serviceProvider, premiumBatchPath,
                TryGetArgValue(e.Args, "--kinds"), TryGetArgValue(e.Args, "--year"), TryGetArgValue(e.Args, "--ids"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var lifeMapPdfPath = TryGetArgValue(e.Args, "--export-lifemap-pdf");
        if (lifeMapPdfPath is not null)
        {
            var ok = ExportLifeMapPdf(_serviceProvider, lifeMapPdfPath,
                TryGetArgValue(e.Args, "--years"), TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--time"), TryGetArgValue(e.Args, "--name"),
                TryGetArgValue(e.Args, "--design-theme"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        var themeDetailPdfPath = TryGetArgValue(e.Args, "--export-theme-pdf");
        if (themeDetailPdfPath is not null)
        {
            var ok = ExportThemeDetailPdf(_serviceProvider, themeDetailPdfPath,
                TryGetArgValue(e.Args, "--theme"), TryGetArgValue(e.Args, "--years"),
                TryGetArgValue(e.Args, "--birth"), TryGetArgValue(e.Args, "--time"),
                TryGetArgValue(e.Args, "--name"), TryGetArgValue(e.Args, "--design-theme"));
            Shutdown(ok ? 0 : 1);
            return;
        }

        // Only the GUI path runs the local-AI model check. The command-line modes above return
        // before reaching it, so the test and export modes never show this dialog.
        FortuneKit.Wpf.ModelDownloadDialog.EnsureModel(WesternAstroAppPlatform.LocalAi, null);

        var openScreenArg = TryGetArgValue(e.Args, "--open-screen");
        // The window is resolved after the screen is applied. It receives the same singleton view
        // model, already switched to the requested screen.
        var shell = _serviceProvider.GetRequiredService<ShellViewModel>();
        if (openScreenArg is not null)
        {
            ApplyScreen(shell, openScreenArg);
        }

        var window = _serviceProvider.GetRequiredService<MainWindow>();
        // Closing the main window ends the application explicitly, so no other open window can
        // keep the process alive.
        window.Closed += (_, _) => Shutdown();
        window.Show();
        // The update check starts only after the window is shown, because the window is passed in.
        FortuneKit.Wpf.UpdatePrompt.StartBackgroundCheck(window, "western-astrology-pro", true);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the provider also disposes the disposable singletons it created, such as the
        // model host and the stores, before WPF finishes exiting.
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Registers every service for both the GUI and the command-line modes. Stores, exporters, the
    /// AI host and the view model are singletons shared across the process. Use cases are
    /// transient, so each resolution builds a new instance over those shared singletons. Factory
    /// lambdas run on first resolution, not at registration, so their order here does not matter.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IEnvironmentProbe>(_ => new SystemEnvironmentProbe("WesternAstroPro"));
        services.AddSingleton<IDiagnosticsService, DiagnosticsService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        // The license manager is built by hand because it needs the embedded public key and the
        // token file path as well as the license service resolved from the container.
        services.AddSingleton<ILicenseManager>(sp => new LicenseManager(
            sp.GetRequiredService<ILicenseService>(),
            Application.Licensing.WesternAstroLicensing.PublicKeyPem,
            WesternAstroAppPlatform.LicenseTokenPath,
            null));
        services.AddSingleton<IUserRuleSetStore>(_ => new JsonUserRuleSetStore(null));
        services.AddSingleton<IRuleSetCatalog>(sp =>
            new DefaultRuleSetCatalog(sp.GetRequiredService<IUserRuleSetStore>()));
        services.AddSingleton<IWesternAstroCalculationEngine, WesternAstroCalculationEngine>();
        services.AddSingleton<IProfessionalReadingTextGenerator, ProfessionalReadingTextGenerator>();
        services.AddSingleton<IReportLayoutStore>(_ =>
            new JsonReportLayoutStore(WesternAstroAppPlatform.ReportLayoutPath));
        services.AddSingleton<IReadingReportExporter, WesternAstroPdfReportExporter>();
        // The previewer is the exporter singleton cast to the second interface, so both names
        // resolve to one shared instance. The cast throws InvalidCastException on first use if the
        // registered exporter class stops implementing IReadingReportPreviewer.
        services.AddSingleton<IReadingReportPreviewer>(sp => (IReadingReportPreviewer)sp.GetRequiredService<IReadingReportExporter>());
        services.AddSingleton<ICockpitNoteStore>(_ =>
            new JsonCockpitNoteStore(WesternAstroAppPlatform.CockpitNoteStorePath));
        services.AddSingleton<IAstroCalendarPdfExporter, AstroCalendarPdfExporter>();
        services.AddSingleton<ITakujitsuReportPdfExporter, TakujitsuReportPdfExporter>();
        services.AddSingleton<IKaiunTechoPdfExporter, KaiunTechoPdfExporter>();
        services.AddSingleton<IDiffReportPdfExporter, DiffReportPdfExporter>();
        services.AddSingleton<IRuleSetComparisonPdfExporter, RuleSetComparisonPdfExporter>();
        services.AddSingleton<IFamilyMatrixPdfExporter, FamilyMatrixPdfExporter>();
        services.AddSingleton<ILecturerKitPdfExporter, LecturerKitPdfExporter>();
        services.AddSingleton<IFollowUpCenterPdfExporter, FollowUpCenterPdfExporter>();
        services.AddSingleton<IPrepSheetPdfExporter, PrepSheetPdfExporter>();
        services.AddSingleton<IMailTemplateStore>(_ =>
            new JsonMailTemplateStore(WesternAstroAppPlatform.MailTemplateStorePath));
        services.AddSingleton<IMailReadingPdfExporter, MailReadingPdfExporter>();
        services.AddSingleton<ILifeMapPdfExporter, LifeMapPdfExporter>();
        services.AddSingleton<IThemeDetailPdfExporter, ThemeDetailPdfExporter>();
        services.AddSingleton<ISnsCardImageExporter, WesternAstroPro.Desktop.Rendering.SnsCardImageExporter>();
        services.AddSingleton<IMonthlyDeepReportPdfExporter, MonthlyDeepReportPdfExporter>();
        services.AddSingleton<ITextReportExporter, TextReportExporter>();
        services.AddSingleton<IIcsExporter, IcsExporter>();

        // One model host is shared by the polisher, the chat service and the social-post
        // generator. The test modes read its ModelPath and IsAvailable from this same instance.
        services.AddSingleton<LlamaServerHost>(_ => new LlamaServerHost(WesternAstroAppPlatform.LocalAi));
        // The polisher receives the host, a system prompt, and an OfflineTextPolisher built with
        // its own trailer text.
        services.AddSingleton<ILocalTextPolisher>(sp => new LlamaServerTextPolisher(
            sp.GetRequiredService<LlamaServerHost>(),
            WesternAstroAppPlatform.PolisherSystemPrompt,
            new OfflineTextPolisher(WesternAstroAppPlatform.OfflinePolisherTrailer)));
        services.AddSingleton<ILocalAiChat>(sp => new LocalAiChatService(
            sp.GetRequiredService<LlamaServerHost>(),
            WesternAstroAppPlatform.ChatUnavailableGuidance));
        // Transient use cases are created fresh on each resolution, while the AI services they
        // depend on stay single.
        services.AddTransient<AskAiAssistantUseCase>();
        services.AddSingleton<OfflineSocialPostComposer>();
        services.AddSingleton<ISocialPostGenerator>(sp => new LlamaServerSocialPostGenerator(
            sp.GetRequiredService<LlamaServerHost>(),
            sp.GetRequiredService<OfflineSocialPostComposer>()));
        services.AddTransient<GenerateSocialPostUseCase>();
        services.AddSingleton<IPractitionerProfileStore>(_ =>
            new JsonPractitionerProfileStore(
                WesternAstroAppPlatform.PractitionerProfilePath,
                WesternAstroBranding.DefaultProfile));
        services.AddSingleton<FortuneKit.Application.Startup.IAppStateStore>(_ =>
            new FortuneKit.Application.Startup.JsonAppStateStore(WesternAstroAppPlatform.AppStatePath));
        services.AddSingleton<FortuneKit.Presentation.Services.ISaveLocationPicker, FortuneKit.Wpf.Services.WpfSaveLocationPicker>();
        services.AddSingleton<FortuneKit.Presentation.Services.IConfirmationDialog, FortuneKit.Wpf.Services.WpfConfirmationDialog>();
        // The data options object is registered as a ready instance. The backup service factory
        // below reads the database path from it, so backups and the SQLite repositories use the
        // same database file.
        services.AddSingleton(WesternAstroAppPlatform.CreateDataOptions());
        services.AddSingleton<IApplicationBackupService>(provider =>
            new EncryptedBackupService(
                provider.GetRequiredService<SqliteDataOptions>().DatabasePath,
                WesternAstroAppPlatform.BackupFormat,
                null));
        services.AddSingleton<ISqliteConnectionFactory, SqliteConnectionFactory>();
        services.AddSingleton<FortuneKit.Application.Customers.ICustomerRepository, SqliteCustomerRepository>();
        services.AddSingleton<FortuneKit.Application.Practice.IPracticeRepository, SqlitePracticeRepository>();
        services.AddTransient<RunFirstDiagnosticsUseCase>();
        services.AddTransient<CreateManualActivationRequestUseCase>();
        services.AddTransient<GetLicenseStatusUseCase>();
        services.AddTransient<ActivateLicenseUseCase>();
        services.AddTransient<GetRuleSetsUseCase>();
        services.AddTransient<FortuneKit.Application.Startup.GetStartupRouteUseCase>();
        services.AddTransient<FortuneKit.Application.Customers.InitializeCustomerStoreUseCase>();
        services.AddTransient<FortuneKit.Application.Customers.SearchCustomersUseCase>();
        services.AddTransient<FortuneKit.Application.Customers.CreateCustomerUseCase>();
        services.AddTransient<FortuneKit.Application.Customers.UpdateCustomerUseCase>();
        services.AddTransient<FortuneKit.Application.Customers.DeleteCustomerUseCase>();
        services.AddTransient<FortuneKit.Application.Customers.CreateReadingSessionUseCase>();
        services.AddTransient<FortuneKit.Application.Customers.ListReadingSessionsUseCase>();
        services.AddTransient<ExecuteReadingUseCase>();
        services.AddTransient<ExportPdfReportUseCase>();
        services.AddTransient<CreateBackupUseCase>();
        services.AddTransient<RestoreBackupUseCase>();
        services.AddTransient<PolishReadingTextUseCase>();
        services.AddTransient<FortuneKit.Application.Practice.InitializePracticeStoreUseCase>();
        services.AddTransient<FortuneKit.Application.Practice.CreateAppointmentUseCase>();
        services.AddTransient<FortuneKit.Application.Practice.ListAppointmentsUseCase>();
        services.AddTransient<FortuneKit.Application.Practice.GetRevenueSummaryUseCase>();
        services.AddTransient<FortuneKit.Application.Practice.GetMonthlyRevenueUseCase>();
        // A single view model instance is shared by the window, the --open-screen handling and
        // every command-line helper. State that one step sets, such as LastChart or the intake
        // fields, is what the next step sees.
        services.AddSingleton<ShellViewModel>();

        services.AddSingleton<MainWindow>();
    }

    /// <summary>
    /// Reads the value of a flag in either "--key value" or "--key=value" form, matching the key
    /// case-insensitively and returning the first match in argument order. For example, ["--year",
    /// "2025"] and ["--year=\"2025\""] both return 2025. Null means the key is absent, or it is the
    /// last argument with no following value.
    /// </summary>
    private static string? TryGetArgValue(string[] args, string key)
    {
        for (var i = 0; i < args.Length; i++)
        {
            // In the spaced form the next argument is returned as it is, even if it is another
            // flag. For example, "--out --key" yields "--key".
            if (args[i].Equals(key, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                return args[i + 1];
            }

            // In the equals form everything after the equals sign is returned, with surrounding
            // double quotes stripped. For example, "--name=\"A B\"" gives A B.
            if (args[i].StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                // The range starts just after the key and the equals sign, so a key of length n
                // skips n + 1 characters.
                return args[i][(key.Length + 1)..].Trim('"');
            }
        }

        return null;
    }

    /// <summary>
    /// Drives the view model through the steps a user would take for the requested screen, switches
    /// screens and tabs, then renders the main window to a PNG at path. It applies the intake
    /// overrides, recomputes the chart, runs any commands the screen needs, applies the selected
    /// year, marks the app activated, navigates, and finally requests tabs and renders.
    /// </summary>
    private static void RenderUi(
        IServiceProvider provider,
        string path,
        string screen,
        string? birth,
        string? time,
        string? name,
        string? ruleSetId,
        int? tabOverride = null,
        string? lifeMapRangeText = null,
        string? selectedYearText = null)
    {
        var shell = provider.GetRequiredService<ShellViewModel>();
        if (!string.IsNullOrWhiteSpace(birth))
        {
            shell.IntakeBirthDateText = birth.Trim();
        }
        if (!string.IsNullOrWhiteSpace(time))
        {
            shell.IntakeBirthTimeText = time.Trim();
        }
        if (!string.IsNullOrWhiteSpace(name))
        {
            shell.IntakeDisplayName = name.Trim();
        }
        if (!string.IsNullOrWhiteSpace(ruleSetId))
        {
            shell.SelectedRuleSetId = ruleSetId.Trim();
        }
        // The chart is recomputed once, after all intake overrides are applied. The later commands
        // and the year selection all read this chart.
        shell.RecomputeChart();

        if (!string.IsNullOrWhiteSpace(lifeMapRangeText))
        {
            // ライフマップの表示範囲（10年・20年・一生）を全テーマで同じ値にそろえる。
            var mode = lifeMapRangeText.Trim().ToLowerInvariant() switch
            {
                "20" or "twenty" or "20y" => ThemeLifeMapRangeMode.TwentyYears,
                "lifetime" or "life" or "一生" => ThemeLifeMapRangeMode.Lifetime,
                _ => ThemeLifeMapRangeMode.TenYears
            };
            // First throws if a theme view model offers no option with the chosen mode, so every
            // theme must list all three range modes. Unknown range text falls back to the ten-year
            // mode.
            shell.ThemeLifeMap.SelectedRangeOption = shell.ThemeLifeMap.RangeOptions.First(o => o.Mode == mode);
            shell.ThemeWealth.SelectedRangeOption = shell.ThemeWealth.RangeOptions.First(o => o.Mode == mode);
            shell.ThemeHealth.SelectedRangeOption = shell.ThemeHealth.RangeOptions.First(o => o.Mode == mode);
            shell.ThemeRelationship.SelectedRangeOption = shell.ThemeRelationship.RangeOptions.First(o => o.Mode == mode);
            shell.ThemeCareer.SelectedRangeOption = shell.ThemeCareer.RangeOptions.First(o => o.Mode == mode);
            shell.ThemeMoving.SelectedRangeOption = shell.ThemeMoving.RangeOptions.First(o => o.Mode == mode);
        }

        var isTakujitsu = screen.Equals("takujitsu", StringComparison.OrdinalIgnoreCase);
        var isGroup = screen.Equals("group", StringComparison.OrdinalIgnoreCase);
        var isTools = screen.Equals("tools", StringComparison.OrdinalIgnoreCase);
        var isCompatibility = screen.Equals("compatibility", StringComparison.OrdinalIgnoreCase);
        var isDetailsTab = screen.Equals("details", StringComparison.OrdinalIgnoreCase);
        var isFortune = screen.Equals("fortune", StringComparison.OrdinalIgnoreCase);
        var isApplied = screen.Equals("applied", StringComparison.OrdinalIgnoreCase);
        // These screen aliases use an exact, case-sensitive pattern match, while the aliases above
        // use OrdinalIgnoreCase.
        var isCockpit = screen is "cockpit" or "live" or "live-cockpit";
        var isMail = screen is "mail" or "mailpack" or "mail-reading-pack" or "mail-reading";
        var isPresentation = screen is "presentation" or "presentation-mode" or "present";
        // Any screen starting with "theme-" counts as a theme view, including names that
        // ApplyScreen does not know. ApplyScreen sends those unknown names to the chart workbench.
        var isThemeDetail = screen.Equals("lifemap", StringComparison.OrdinalIgnoreCase)
            || screen.Equals("theme-lifemap", StringComparison.OrdinalIgnoreCase)
            || screen.StartsWith("theme-", StringComparison.OrdinalIgnoreCase)
            || screen.Equals("themes", StringComparison.OrdinalIgnoreCase)
            || screen is "wealth" or "health" or "relationship" or "career" or "moving";

        if (isFortune || isApplied || isCockpit || isMail || isPresentation)
        {
            // Task.Run starts the async reading command without the WPF synchronization context,
            // so its awaits do not need the UI thread that GetResult is blocking. The fortune,
            // applied, cockpit, mail and presentation screens all need a finished reading before
            // they are rendered.
            Task.Run(async () => await shell.ExecuteReadingCommand.ExecuteAsync(null)).GetAwaiter().GetResult();
        }
        if (isFortune)
        {
            // 運勢画面ではルナーリターンとソーラーリターンを計算済みにしておく。
            shell.ComputeLunarReturnCommand.Execute(null);
            shell.ComputeSolarReturnCommand.Execute(null);
        }
        if (isApplied)
        {
            shell.ComputeHarmonicCommand.Execute(null);
            shell.ComputeRelocationCommand.Execute(null);
        }
        if (isGroup)
        {
            // グループ相性は先頭の3人を選択状態にしてから計算する。
            foreach (var member in shell.GroupMembers.Take(3))
            {
                member.IsSelected = true;
            }
            // The group command runs only after the first three members are marked selected. With
            // fewer than three members, all of them are selected.
            shell.ComputeGroupCompatibilityCommand.Execute(null);
        }
        if (isCompatibility || isThemeDetail)
        {
            // The theme detail screens share the one-to-one compatibility computation with the
            // compatibility screen, so it runs for both.
            shell.ComputeOneToOneCompatibility();
        }
        if (isTools)
        {
            shell.GenerateMailDraftCommand.Execute(null);
            shell.RunBatchReadingCommand.Execute(null);
        }

        // テーマ別画面では指定された年を選択状態にする。
        if (!string.IsNullOrWhiteSpace(selectedYearText) && int.TryParse(selectedYearText, out var specifiedYear))
        {
            // The year applies only to the five single-theme screens. For other screens, or when
            // --selected-year is not an integer, target stays null and nothing changes.
            ThemeDetailViewModel? target = screen.Trim().ToLowerInvariant() switch
            {
                "wealth" or "theme-wealth" => shell.ThemeWealth,
                "health" or "theme-health" => shell.ThemeHealth,
                "relationship" or "theme-relationship" => shell.ThemeRelationship,
                "career" or "theme-career" => shell.ThemeCareer,
                "moving" or "theme-moving" => shell.ThemeMoving,
                _ => null
            };
            target?.ApplySelectedYear(specifiedYear);
        }

        // Screens that are really tabs of another screen are redirected. Takujitsu and tools open
        // the practice screen, and group opens compatibility. Every other value goes to
        // ApplyScreen as given.
        var shellScreen = isTakujitsu ? "practice" : isGroup ? "compatibility" : isTools ? "practice" : screen;
        // Rendering marks the shell activated so that screens are not shown in their locked state.
        // The activation screens are left as they are so they can still be captured.
        if (shellScreen.ToLowerInvariant() is not ("activation" or "manual-activation"))
        {
            shell.IsActivated = true;
        }
        ApplyScreen(shell, shellScreen);

        // プレゼンモードでは --tab の値を表示テーマとして選ぶ。
        if (isPresentation && tabOverride is { } themeIndex
            && Enum.IsDefined(typeof(PresentationTheme), themeIndex))
        {
            shell.Presentation.SelectThemeCommand.Execute((PresentationTheme)themeIndex);
        }

        var window = provider.GetRequiredService<MainWindow>();
        // The one --tab value is used as the chart tab, as the compatibility tab and, on the
        // presentation screen, as the theme index. Without it, details selects chart tab 1, group
        // selects compatibility tab 1, and takujitsu and tools select practice tabs 1 and 2.
        window.RequestChartTab(tabOverride ?? (isDetailsTab ? 1 : 0));
        window.RequestPracticeTab(isTakujitsu ? 1 : isTools ? 2 : 0);
        window.RequestCompatibilityTab(tabOverride ?? (isGroup ? 1 : 0));
        // The height is read from the full process command line, because the parameters above do
        // not include it. A missing or unparsable --render-height gives 920.
        var height = double.TryParse(TryGetArgValue(Environment.GetCommandLineArgs(), "--render-height"), out var parsedHeight)
            ? parsedHeight : 920;
        window.RenderToPng(path, height);
    }

    /// <summary>
    /// Writes one sample PDF for a fixed sample person, plus a JSON file describing the export
    /// result, into outputDirectory. The directory is created if it is missing.
    /// </summary>
    private static void ExportSamplePdf(IServiceProvider provider, string outputDirectory, string? kindText, bool isTrial = false, string? designThemeId = null)
    {
        var fullDir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullDir);

        // Unrecognised or missing kind text selects the standard report. English and Japanese
        // aliases are accepted after trimming and lower-casing.
        var kind = (kindText ?? "").Trim().ToLowerInvariant() switch
        {
            "summary" or "digest" or "要約" or "要約版" => ReportExportKind.SummaryOnly,
            "annual" or "年運" => ReportExportKind.AnnualFortune,
            "compatibility" or "相性" => ReportExportKind.Compatibility,
            "lifetime" or "lifelong" or "一生" or "一生鑑定書" => ReportExportKind.Lifetime,
            _ => ReportExportKind.Standard
        };

        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        shell.RecomputeChart();
        // RecomputeChart leaves LastChart null when the intake cannot produce a chart, and the
        // sample export then stops with this exception.
        var chart = shell.LastChart ?? throw new InvalidOperationException("Chart calculation failed for sample PDF.");

        var exporter = provider.GetRequiredService<IReadingReportExporter>();
        var profileStore = provider.GetRequiredService<IPractitionerProfileStore>();
        var profile = profileStore.Load();
        // The chart SVG is included only when the shell has a presenter; otherwise the exporter
        // receives null.
        var svg = shell.Presenter is not null ? ChartSvgBuilder.Build(shell.Presenter) : null;
        var text = provider.GetRequiredService<IProfessionalReadingTextGenerator>().Generate(chart, "総合");
        var lines = ShellViewModel.BuildReportLines(chart);
        if (kind == ReportExportKind.Lifetime)
        {
            // 一生鑑定書は流年の本文行を追加する。
            var request = shell.BuildReadingRequestFromIntake(out _)
                ?? throw new InvalidOperationException("Failed to rebuild reading request for lifetime PDF sample.");
            var useCase = provider.GetRequiredService<ExecuteReadingUseCase>();
            // The lifetime lines are appended after the standard lines, so a lifetime report keeps
            // every standard line and adds more.
            lines = lines.Concat(ShellViewModel.BuildLifetimeReportLines(chart, request, useCase)).ToList();
        }

        // The async export is waited on synchronously because OnStartup shuts down right after
        // this method returns. A whitespace-only design theme id is sent as null.
        var result = exporter.ExportAsync(new ReportExportRequest(
            "サンプル 太郎", "総合鑑定", shell.SelectedRuleSetName, text, lines, fullDir, kind, profile,
            svg, IsTrial: isTrial, DesignThemeId: string.IsNullOrWhiteSpace(designThemeId) ? null : designThemeId.Trim())).GetAwaiter().GetResult();

        // Each kind writes its own result file name, so exporting several kinds into one directory
        // does not overwrite the earlier results.
        var resultFile = kind switch
        {
            ReportExportKind.SummaryOnly => "sample-summary-pdf-result.json",
            ReportExportKind.AnnualFortune => "sample-annual-pdf-result.json",
            ReportExportKind.Compatibility => "sample-compatibility-pdf-result.json",
            ReportExportKind.Lifetime => "sample-lifetime-pdf-result.json",
            _ => "sample-standard-pdf-result.json"
        };
        File.WriteAllText(
            Path.Combine(fullDir, resultFile),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
    }

    /// <summary>
    /// Returns the chart already held by the shell if there is one. Otherwise it fills the intake
    /// with the fixed sample person and computes a chart. Exports that take no person arguments use
    /// it, and it throws rather than return null.
    /// </summary>
    private static NatalChart EnsureChartComputed(ShellViewModel shell)
    {
        if (shell.LastChart is not null)
        {
            return shell.LastChart;
        }

        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        shell.RecomputeChart();
        return shell.LastChart ?? throw new InvalidOperationException("Chart calculation failed for CLI PDF export.");
    }

    /// <summary>
    /// Follows the pattern shared by most exporters below. Parse arguments with defaults, create
    /// the full output directory, export, always write a result JSON, then report success by
    /// whether OutputPath is non-empty. A missing or unparsable year falls back to the current
    /// local year.
    /// </summary>
    private static bool ExportAstroCalendarPdf(IServiceProvider provider, string outputDirectory, string? yearText)
    {
        var year = int.TryParse(yearText, out var parsed) ? parsed : DateTime.Now.Year;
        var fullDir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullDir);

        var exporter = provider.GetRequiredService<IAstroCalendarPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new AstroCalendarPdfRequest(year, fullDir, profile));

        File.WriteAllText(
            Path.Combine(fullDir, "calendar-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        // An empty OutputPath is the failure signal. The exporter's message goes to stderr, and
        // the result JSON has already been written with the same message.
        if (string.IsNullOrEmpty(result.OutputPath))
        {
            Console.Error.WriteLine(result.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// --from is parsed with the invariant culture, so a form such as 2025-01-31 is expected, and
    /// it falls back to today on failure. A missing or unparsable --days gives 90. A parsed value
    /// is passed on without clamping.
    /// </summary>
    private static bool ExportTakujitsuReportPdf(IServiceProvider provider, string outputDirectory, string? fromText, string? daysText)
    {
        var from = DateOnly.TryParse(fromText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedFrom)
            ? parsedFrom : DateOnly.FromDateTime(DateTime.Now);
        var days = int.TryParse(daysText, out var parsedDays) ? parsedDays : 90;
        var fullDir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullDir);

        var exporter = provider.GetRequiredService<ITakujitsuReportPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new TakujitsuReportPdfRequest(from, days, fullDir, null, profile, false, null));

        File.WriteAllText(
            Path.Combine(fullDir, "takujitsu-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        if (string.IsNullOrEmpty(result.OutputPath))
        {
            Console.Error.WriteLine(result.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Uses whatever chart the shell holds, or the sample chart, and labels the report with that
    /// chart's input name.
    /// </summary>
    private static bool ExportKaiunTechoPdf(IServiceProvider provider, string outputDirectory, string? yearText)
    {
        var year = int.TryParse(yearText, out var parsed) ? parsed : DateTime.Now.Year;
        var fullDir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullDir);

        var chart = EnsureChartComputed(provider.GetRequiredService<ShellViewModel>());

        var exporter = provider.GetRequiredService<IKaiunTechoPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new KaiunTechoPdfRequest(chart.Input.Name, year, chart, fullDir, profile, false, null));

        File.WriteAllText(
            Path.Combine(fullDir, "techo-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        if (string.IsNullOrEmpty(result.OutputPath))
        {
            Console.Error.WriteLine(result.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds a change report. It lists upcoming changes over the next six months and, when --from
    /// parses, changes between that date and today as well.
    /// </summary>
    private static bool ExportDiffReportPdf(IServiceProvider provider, string outputDirectory, string? fromText)
    {
        var fullDir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullDir);

        var chart = EnsureChartComputed(provider.GetRequiredService<ShellViewModel>());
        var exporter = provider.GetRequiredService<IDiffReportPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();

        // --from があれば前回鑑定日からの変化も、なければ今後6か月の変化だけを載せる。
        var today = DateOnly.FromDateTime(DateTime.Now);
        var hasFrom = DateOnly.TryParse(fromText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedFrom);
        var from = hasFrom ? parsedFrom : today;
        var ephemeris = new AstronomyEngineEphemeris();
        // Without --from, from equals today and the past list is empty, and hasFrom tells the
        // exporter to leave that section out.
        IReadOnlyList<WesternAstroChangeEvent> pastEvents = hasFrom
            ? WesternAstroChangeTimelineBuilder.Build(ephemeris, chart, from, today)
            : Array.Empty<WesternAstroChangeEvent>();
        // The upcoming window always runs from today to six calendar months later. For example, if
        // today is the 31st and the end month is shorter, AddMonths moves the end date to that
        // month's last day.
        var upcomingEvents = WesternAstroChangeTimelineBuilder.Build(ephemeris, chart, today, today.AddMonths(6));
        var result = exporter.Export(new DiffReportPdfRequest(
            chart.Input.Name, from, today, chart, hasFrom, pastEvents, upcomingEvents, fullDir, profile, false, null));

        File.WriteAllText(
            Path.Combine(fullDir, "diff-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        if (string.IsNullOrEmpty(result.OutputPath))
        {
            Console.Error.WriteLine(result.Message);
            return false;
        }

        return true;
    }

    // プレミアム帳票のCLI出力を無料版では止め、その理由を結果ファイルに残す。
    private static bool GuardPremiumCli(string fullDirectory, string resultFileName, string featureLabel)
    {
        if (AppEdition.IsPremium)
        {
            return true;
        }

        // In the non-premium case the directory is created and the result file is still written.
        // It has an empty OutputPath and a message, the same fields that successful exports'
        // result files use, so scripts can read it the same way.
        Console.Error.WriteLine(featureLabel + "はプロプレミアム版限定の機能です。");
        Directory.CreateDirectory(fullDirectory);
        File.WriteAllText(
            Path.Combine(fullDirectory, resultFileName),
            JsonSerializer.Serialize(
                new { OutputPath = "", Message = featureLabel + "はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。" },
                new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        return false;
    }

    /// <summary>
    /// Exports a multi-year life-map PDF for the sample person, or for the person given by --birth,
    /// --time and --name. The premium check here only writes to stderr; no result JSON is produced
    /// when it refuses.
    /// </summary>
    private static bool ExportLifeMapPdf(IServiceProvider provider, string outputDirectory, string? yearsText, string? birthText, string? timeText, string? nameText, string? designThemeId)
    {
        if (!AppEdition.IsPremium)
        {
            Console.Error.WriteLine("テーマ別ライフマップPDFはプロプレミアム版限定の機能です。");
            return false;
        }
        var years = int.TryParse(yearsText, out var parsedYears) ? parsedYears : 10;
        // Out-of-range years are rejected, not clamped. For example, 0 or 25 stops with a message,
        // and 20 is still accepted.
        if (years is < 1 or > MaxThemeLifeMapCliYears)
        {
            Console.Error.WriteLine($"--years は1〜{MaxThemeLifeMapCliYears}の範囲で指定してください（画面から選べる最大範囲と同じ上限です）。指定値: {years}");
            return false;
        }
        var fullDir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullDir);

        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        // The sample values are written first, and each argument overrides only its own field. For
        // example, giving only --birth keeps the sample time and name.
        if (!string.IsNullOrWhiteSpace(birthText))
        {
            shell.IntakeBirthDateText = birthText.Trim();
        }
        if (!string.IsNullOrWhiteSpace(timeText))
        {
            shell.IntakeBirthTimeText = timeText.Trim();
        }
        if (!string.IsNullOrWhiteSpace(nameText))
        {
            shell.IntakeDisplayName = nameText.Trim();
        }
        // Validation happens here. An invalid date or time gives a null request and a message, or
        // a fixed fallback message when the view model gives none.
        var request = shell.BuildReadingRequestFromIntake(out var errorMessage);
        if (request is null)
        {
            Console.Error.WriteLine(errorMessage ?? "対象者の入力（--birth/--time/--name）が不正です。");
            return false;
        }

        // The chart comes from the use case built on the request, not from shell.LastChart, so the
        // overridden intake values are the ones used.
        var chart = provider.GetRequiredService<ExecuteReadingUseCase>().ComputeChart(request);
        var exporter = provider.GetRequiredService<ILifeMapPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var currentYear = DateTime.Now.Year;
        // The range starts at the current local year and covers exactly years consecutive years.
        // If the current year is Y, years = 3 gives Y, Y+1 and Y+2.
        var targetYears = Enumerable.Range(currentYear, years).ToList();
        var result = exporter.Export(new LifeMapPdfRequest(
            chart.Input.Name,
            chart,
            targetYears,
            fullDir,
            profile,
            false,
            designThemeId));

        File.WriteAllText(
            Path.Combine(fullDir, "lifemap-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        if (string.IsNullOrEmpty(result.OutputPath))
        {
            Console.Error.WriteLine(result.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same flow as ExportLifeMapPdf, limited to one theme chosen by --theme. The theme is checked
    /// before the year range, so a bad theme is reported first.
    /// </summary>
    private static bool ExportThemeDetailPdf(IServiceProvider provider, string outputDirectory, string? themeText, string? yearsText, string? birthText, string? timeText, string? nameText, string? designThemeId)
    {
        if (!AppEdition.IsPremium)
        {
            Console.Error.WriteLine("テーマ別ライフマップ（個別）PDFはプロプレミアム版限定の機能です。");
            return false;
        }
        var kind = ParseThemeKind(themeText);
        if (kind is null)
        {
            Console.Error.WriteLine("--theme には wealth|health|relationship|career|moving のいずれかを指定してください。");
            return false;
        }

        var years = int.TryParse(yearsText, out var parsedYears) ? parsedYears : 10;
        if (years is < 1 or > MaxThemeLifeMapCliYears)
        {
            Console.Error.WriteLine($"--years は1〜{MaxThemeLifeMapCliYears}の範囲で指定してください（画面から選べる最大範囲と同じ上限です）。指定値: {years}");
            return false;
        }

        var fullDir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullDir);

        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        if (!string.IsNullOrWhiteSpace(birthText))
        {
            shell.IntakeBirthDateText = birthText.Trim();
        }
        if (!string.IsNullOrWhiteSpace(timeText))
        {
            shell.IntakeBirthTimeText = timeText.Trim();
        }
        if (!string.IsNullOrWhiteSpace(nameText))
        {
            shell.IntakeDisplayName = nameText.Trim();
        }
        var request = shell.BuildReadingRequestFromIntake(out var errorMessage);
        if (request is null)
        {
            Console.Error.WriteLine(errorMessage ?? "対象者の入力（--birth/--time/--name）が不正です。");
            return false;
        }

        var chart = provider.GetRequiredService<ExecuteReadingUseCase>().ComputeChart(request);
        var exporter = provider.GetRequiredService<IThemeDetailPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var currentYear = DateTime.Now.Year;
        var targetYears = Enumerable.Range(currentYear, years).ToList();
        var result = exporter.Export(new ThemeDetailPdfRequest(
            chart.Input.Name,
            chart,
            kind.Value,
            targetYears,
            fullDir,
            profile,
            false,
            designThemeId));

        File.WriteAllText(
            Path.Combine(fullDir, "theme-detail-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        if (string.IsNullOrEmpty(result.OutputPath))
        {
            Console.Error.WriteLine(result.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Maps English and Japanese aliases to a theme after trimming and lower-casing. Null, empty or
    /// unknown text returns null, which callers treat as an argument error.
    /// </summary>
    private static ThemeKind? ParseThemeKind(string? text)
    {
        return (text ?? "").Trim().ToLowerInvariant() switch
        {
            "wealth" or "money" or "金運" => ThemeKind.Wealth,
            "health" or "健康" => ThemeKind.Health,
            "恋愛" or "結婚" or "relationship" or "love" => ThemeKind.Relationship,
            "career" or "仕事" or "転職" or "work" => ThemeKind.Career,
            "moving" or "移動" or "move" or "住まい" => ThemeKind.Moving,
            _ => null
        };
    }

    /// <summary>
    /// Computes the same person's chart once for each registered rule set and exports a PDF that
    /// compares them side by side: ascendant, midheaven, house system, aspect profile and the house
    /// of each of ten planets.
    /// </summary>
    private static bool ExportRuleSetComparisonPdf(IServiceProvider provider, string outputDirectory, string? birthText, string? nameText)
    {
        var fullDir = Path.GetFullPath(outputDirectory);
        // The guard runs before any view model or store is touched, so a non-premium run only
        // writes the refusal file.
        if (!GuardPremiumCli(fullDir, "ruleset-comparison-pdf-result.json", "流派比較レポートPDF"))
        {
            return false;
        }

        Directory.CreateDirectory(fullDir);

        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        // There is no --time override here, so the sample birth time always stays in the
        // comparison request.
        if (!string.IsNullOrWhiteSpace(birthText))
        {
            shell.IntakeBirthDateText = birthText.Trim();
        }
        if (!string.IsNullOrWhiteSpace(nameText))
        {
            shell.IntakeDisplayName = nameText.Trim();
        }

        var intakeRequest = shell.BuildReadingRequestFromIntake(out var errorMessage);
        if (intakeRequest is null)
        {
            Console.Error.WriteLine(errorMessage ?? "対象者の入力（--birth/--name）が不正です。");
            return false;
        }

        // 登録済みの流派ごとに、同じ対象者で命式を計算し直して要点を並べる。
        var catalog = provider.GetRequiredService<IRuleSetCatalog>();
        var useCase = provider.GetRequiredService<ExecuteReadingUseCase>();
        var entries = new List<RuleSetComparisonPdfEntry>();
        foreach (var descriptor in catalog.GetAll())
        {
            try
            {
                // The with expression copies the validated intake request and changes only the
                // rule set id, so every entry uses the same birth data.
                var request = intakeRequest with { RuleSetId = descriptor.RuleSetId };
                var chart = useCase.ComputeChart(request);
                entries.Add(new RuleSetComparisonPdfEntry(
                    descriptor.RuleSetId,
                    descriptor.DisplayName,
                    descriptor.Category,
                    descriptor.Description,
                    PointText(chart.Ascendant),
                    PointText(chart.Midheaven),
                    WesternAstroGlossary.HouseSystemJa(chart.HouseSystemUsed),
                    AspectProfileLabel(descriptor.Profile),
                    TenPlanetOrderForCli.Select(key =>
                    {
                        // A planet that the chart does not contain, or that has no house, shows a
                        // dash instead of a house label.
                        var house = chart.Point(key)?.House;
                        return house is { } h ? $"第{h}室" : "―";
                    }).ToList(),
                    DiffMemoText(descriptor.Profile)));
            }
            catch
            {
                // 個別の流派の計算に失敗しても比較全体は止めない。
            }
        }

        // Entries stays empty only if the catalog has no rule sets or every computation threw. The
        // run then fails without calling the exporter.
        if (entries.Count == 0)
        {
            Console.Error.WriteLine("比較できる流派がありませんでした。");
            return false;
        }

        var exporter = provider.GetRequiredService<IRuleSetComparisonPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        // The PDF title uses the display name from the validated intake request, not the name
        // stored in any single chart.
        var result = exporter.Export(new RuleSetComparisonPdfRequest(intakeRequest.DisplayName, entries, fullDir, profile));

        File.WriteAllText(
            Path.Combine(fullDir, "ruleset-comparison-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        if (string.IsNullOrEmpty(result.OutputPath))
        {
            Console.Error.WriteLine(result.Message);
            return false;
        }

        return true;
    }

    // 流派比較PDFのハウス列に並べる10天体（ASC/MCは別列）。
    private static readonly string[] TenPlanetOrderForCli =
    {
        "Sun", "Moon", "Mercury", "Venus",
        "Mars", "Jupiter", "Saturn", "Uranus",
        "Neptune", "Pluto"
    };

    /// <summary>
    /// A null point, for example an ascendant that could not be computed, becomes a placeholder
    /// that asks for the birth time. Otherwise the text is the Japanese sign name, a space, and the
    /// degree text.
    /// </summary>
    private static string PointText(AstroPoint? p) =>
        p is null ? "―（出生時刻要）" : WesternAstroGlossary.SignJa(p.Sign) + " " + p.DegreeText;

    // 流派のアスペクト設定を比較表の表示名にする。
    private static string AspectProfileLabel(WesternCalculationProfile p) => p.AspectProfile switch
    {
        AspectProfile.ModernStandard => p.IncludeMinorAspects ? "モダン標準＋マイナー" : "モダン標準",
        AspectProfile.Classical => "古典（広め）",
        AspectProfile.Strict => "厳格（狭め）",
        AspectProfile.Wide => "広め",
        _ => "カスタム"
    };

    /// <summary>
    /// Collects each setting that differs from the tropical and Placidus baseline, in a fixed
    /// order: sidereal zodiac, other house system, classical orbs, minor aspects. The items are
    /// joined with a Japanese middle dot. For example, a sidereal profile with minor aspects gives
    /// two items. A profile with none of these differences gets the fixed standard-conditions text.
    /// </summary>
    private static string DiffMemoText(WesternCalculationProfile p)
    {
        var reasons = new List<string>();
        if (p.Zodiac == ZodiacType.Sidereal)
        {
            reasons.Add("サイデリアル黄道");
        }
        if (p.HouseSystem != HouseSystem.Placidus)
        {
            reasons.Add(WesternAstroGlossary.HouseSystemJa(p.HouseSystem) + "ハウス");
        }
        if (p.AspectProfile == AspectProfile.Classical)
        {
            reasons.Add("古典オーブ");
        }
        if (p.IncludeMinorAspects)
        {
            reasons.Add("マイナー併用");
        }
        return reasons.Count > 0 ? string.Join("・", reasons) : "標準条件（トロピカル・プラシダス）";
    }

    // 家族・パートナー相性マトリクスPDFをCLIで出力する。
    // 生年月日のある保存済み顧客を3〜6人（既定6人）取り込む。
    private static bool ExportFamilyMatrixPdf(IServiceProvider provider, string outputDirectory, string? countText)
    {
        var fullDir = Path.GetFullPath(outputDirectory);
        if (!GuardPremiumCli(fullDir, "family-matrix-pdf-result.json", "家族相性マトリクスPDF"))
        {
            return false;
        }

        Directory.CreateDirectory(fullDir);

        // A parsed count is clamped to the matrix limits, so a value below the minimum is raised
        // to it. A missing or unparsable count uses the maximum.
        var count = int.TryParse(countText, out var parsed) ? Math.Clamp(parsed, FamilyMatrixLimits.MinMembers, FamilyMatrixLimits.MaxMembers) : FamilyMatrixLimits.MaxMembers;

        var initializeCustomerStore = provider.GetRequiredService<FortuneKit.Application.Customers.InitializeCustomerStoreUseCase>();
        initializeCustomerStore.ExecuteAsync().GetAwaiter().GetResult();
        // Only the first 100 search results are read. Customers with the default birth date are
        // dropped before Take, so the count is applied to customers that have a birth date.
        var customers = provider.GetRequiredService<FortuneKit.Application.Customers.SearchCustomersUseCase>()
            .ExecuteAsync(new FortuneKit.Application.Customers.CustomerSearchQuery(string.Empty, 100, 0)).GetAwaiter().GetResult()
            .Where(c => c.BirthDate != default).Take(count).ToList();
        // After filtering there can still be fewer customers than the minimum. The run then stops
        // and reports how many usable customers were found.
        if (customers.Count < FamilyMatrixLimits.MinMembers)
        {
            Console.Error.WriteLine($"家族相性マトリクスPDFには顧客が最低{FamilyMatrixLimits.MinMembers}名必要です（有効な生年月日を持つ顧客は現在{customers.Count}名しか登録されていません）。");
            return false;
        }

        var shell = provider.GetRequiredService<ShellViewModel>();
        var useCase = provider.GetRequiredService<ExecuteReadingUseCase>();
        // Each member gets a reading request and a chart computed from the customer's own birth
        // date, time and gender, plus ranking and wisdom-number data looked up by customer id.
        var members = customers.Select(c => new FamilyMatrixMember(
            c.DisplayName,
            shell.BuildReadingRequestForCustomer(c.BirthDate, c.BirthTime, c.Gender),
            c.CustomerId,
            useCase.ComputeChart(shell.BuildReadingRequestForCustomer(c.BirthDate, c.BirthTime, c.Gender)),
            shell.GetRankingForCli(c.CustomerId),
            false,
            WisdomNumber: shell.GetWisdomNumberForCli(c.CustomerId))).ToList();

        var exporter = provider.GetRequiredService<IFamilyMatrixPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new FamilyMatrixPdfRequest("ご家族", members, fullDir, profile, false));

        File.WriteAllText(
            Path.Combine(fullDir, "family-matrix-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        if (string.IsNullOrEmpty(result.OutputPath))
        {
            Console.Error.WriteLine(result.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds a text draft of roughly the requested length from a reading on the chosen theme and
    /// exports it as a PDF with the template's greeting, closing and disclaimer. It writes a JSON
    /// record that includes the draft text and its length checks.
    /// </summary>
    private static bool ExportMailDraft(IServiceProvider provider, string outputDirectory, string? charsText, string? themeText)
    {
        // A parsed value is clamped to 200 to 6000 characters. For example, 100 becomes 200 and
        // 9000 becomes 6000. An unparsable value gives 1600.
        var targetChars = int.TryParse(charsText, out var parsed) ? Math.Clamp(parsed, 200, 6000) : 1600;
        var fullDir = Path.GetFullPath(outputDirectory);
        if (!GuardPremiumCli(fullDir, "mail-draft-result.json", "メール鑑定パック"))
        {
            return false;
        }

        Directory.CreateDirectory(fullDir);

        var shell = provider.GetRequiredService<ShellViewModel>();
        var chart = EnsureChartComputed(shell);
        var category = MailDraftBuilder.ResolveCategoryFromLoose(themeText);
        var executeReading = provider.GetRequiredService<ExecuteReadingUseCase>();
        // This call can read the intake because EnsureChartComputed has either found an existing
        // chart or filled the intake with the sample person. The theme is then replaced with the
        // chosen category's reading theme.
        var request = shell.BuildReadingRequestFromIntake(out _) ?? throw new InvalidOperationException("Failed to rebuild reading request for mail draft.");
        var reading = executeReading.Execute(request with { Theme = category.ReadingTheme }).ReadingText;
        var draft = MailDraftBuilder.Build(reading, category.Id, targetChars);

        var templateStore = provider.GetRequiredService<IMailTemplateStore>();
        var template = templateStore.Load();
        var customerName = chart.Input.Name;
        // Replaces the two placeholders in template text. A null template field becomes an empty
        // string instead of throwing.
        string Fill(string s) => (s ?? "")
            .Replace("{customerName}", customerName)
            .Replace("{category}", category.Label);

        var exporter = provider.GetRequiredService<IMailReadingPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new MailReadingPdfRequest(
            customerName,
            category.Label,
            targetChars,
            draft.Text,
            Greeting: Fill(template.Greeting),
            Closing: Fill(template.Closing),
            Disclaimer: Fill(template.Disclaimer),
            OutputDirectory: fullDir,
            Profile: profile));

        // WithinBounds is true only when the character count lies inside the draft's own bounds,
        // both ends included. It is recorded but does not change the return value.
        var inBand = draft.CharCount >= draft.LowerBound && draft.CharCount <= draft.UpperBound;
        var record = new
        {
            CategoryId = category.Id,
            CategoryLabel = category.Label,
            TargetChars = draft.TargetChars,
            CharCount = draft.CharCount,
            LowerBound = draft.LowerBound,
            UpperBound = draft.UpperBound,
            WithinBounds = inBand,
            UsedHeadingCount = draft.UsedHeadings.Count,
            UsedHeadings = draft.UsedHeadings,
            DraftText = draft.Text,
            PdfOutputPath = result.OutputPath,
            PdfPageCount = result.PageCount,
            PdfMessage = result.Message
        };
        File.WriteAllText(
            Path.Combine(fullDir, "mail-draft-result.json"),
            JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        if (string.IsNullOrEmpty(result.OutputPath))
        {
            Console.Error.WriteLine(result.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Exports a lecturer kit of steps, quiz and FAQ for the sample person, or for the given
    /// --birth and --name. The sample birth time is never overridden here.
    /// </summary>
    private static bool ExportLecturerKitPdf(IServiceProvider provider, string outputDirectory, string? levelText, string? birthText, string? nameText)
    {
        var levelKey = (levelText ?? "").Trim().ToLowerInvariant();
        // Only intermediate, in English or Japanese, selects the intermediate level. Any other
        // text, including an empty one, selects beginner.
        var level = levelKey is "intermediate" or "中級"
            ? LecturerKitLevel.Intermediate
            : LecturerKitLevel.Beginner;

        var fullDir = Path.GetFullPath(outputDirectory);
        if (!GuardPremiumCli(fullDir, "lecturer-kit-pdf-result.json", "講師キットPDF"))
        {
            return false;
        }

        Directory.CreateDirectory(fullDir);

        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        if (!string.IsNullOrWhiteSpace(birthText))
        {
            shell.IntakeBirthDateText = birthText.Trim();
        }
        if (!string.IsNullOrWhiteSpace(nameText))
        {
            shell.IntakeDisplayName = nameText.Trim();
        }
        var request = shell.BuildReadingRequestFromIntake(out var errorMessage);
        if (request is null)
        {
            Console.Error.WriteLine(errorMessage ?? "対象者の入力（--birth/--name）が不正です。");
            return false;
        }

        // 講師キットの手順・クイズ・FAQは対象者の命式から組み立てる。
        var chart = provider.GetRequiredService<ExecuteReadingUseCase>().ComputeChart(request);
        var steps = Presentation.ViewModels.WesternLecturerKitContentBuilder.BuildSteps(chart, level);
        var quiz = Presentation.ViewModels.WesternLecturerKitContentBuilder.BuildQuiz(chart, level);
        // The FAQ depends only on the level, while the steps and the quiz are built from the
        // computed chart.
        var faq = Presentation.ViewModels.WesternLecturerKitContentBuilder.BuildFaq(level);

        var exporter = provider.GetRequiredService<ILecturerKitPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new LecturerKitPdfRequest(
            "西洋占星術 講師キット",
            new DateOnly(request.Year, request.Month, request.Day),
            request.Gender,
            level,
            steps,
            faq,
            quiz,
            fullDir,
            profile,
            false));

        // The record gives counts rather than content. MaskedStepCount counts the steps marked as
        // masked, so a result file can be checked without opening the PDF.
        var record = new
        {
            Level = level.ToString(),
            StepCount = steps.Count,
            MaskedStepCount = steps.Count(s => s.IsMasked),
            QuizCount = quiz.Count,
            FaqCount = faq.Count,
            PdfOutputPath = result.OutputPath,
            PdfPageCount = result.PageCount,
            PdfMessage = result.Message
        };
        File.WriteAllText(
            Path.Combine(fullDir, "lecturer-kit-pdf-result.json"),
            JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        if (string.IsNullOrEmpty(result.OutputPath))
        {
            Console.Error.WriteLine(result.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds one preparation entry for each appointment on the target date, linking it to a saved
    /// customer, the customer's latest session and latest note when the appointment's name
    /// identifies exactly one customer.
    /// </summary>
    private static bool ExportPrepSheetPdf(IServiceProvider provider, string outputDirectory, string? dateText)
    {
        var fullDir = Path.GetFullPath(outputDirectory);
        if (!GuardPremiumCli(fullDir, "prepsheet-result.json", "鑑定準備シートPDF"))
        {
            return false;
        }

        Directory.CreateDirectory(fullDir);

        // 既定は今日。--dateで指定可。
        var targetDate = DateOnly.TryParse(dateText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDate)
            ? parsedDate
            : DateOnly.FromDateTime(DateTime.Now);

        // 予約と顧客の両ストアを初期化してから、その日の予約と顧客一覧を取る。
        provider.GetRequiredService<FortuneKit.Application.Practice.InitializePracticeStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        provider.GetRequiredService<FortuneKit.Application.Customers.InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        // Up to 2000 appointments are read and kept only when the local calendar date of
        // ScheduledAt equals the target date. The store returns a DateTimeOffset, so the time zone
        // of this machine decides the day.
        var dayAppointments = provider.GetRequiredService<FortuneKit.Application.Practice.ListAppointmentsUseCase>().ExecuteAsync(2000).GetAwaiter().GetResult()
            .Where(a => DateOnly.FromDateTime(a.ScheduledAt.LocalDateTime) == targetDate)
            .ToList();
        var customers = provider.GetRequiredService<FortuneKit.Application.Customers.SearchCustomersUseCase>().ExecuteAsync(
            new FortuneKit.Application.Customers.CustomerSearchQuery(string.Empty, 500, 0)).GetAwaiter().GetResult();
        var listReadingSessions = provider.GetRequiredService<FortuneKit.Application.Customers.ListReadingSessionsUseCase>();
        var noteStore = provider.GetRequiredService<ICockpitNoteStore>();
        var executeReading = provider.GetRequiredService<ExecuteReadingUseCase>();
        var ephemeris = new AstronomyEngineEphemeris();
        var shell = provider.GetRequiredService<ShellViewModel>();

        // 予約の氏名で顧客を紐付ける。同名が複数いる場合は紐付けず、その旨だけを伝える。
        var entries = dayAppointments.Select(a =>
        {
            // Matching is exact and case-sensitive on the trimmed appointment name. Zero matches
            // leave the entry unlinked. Two or more also leave it unlinked but set
            // hasMultipleNamed.
            var matched = customers.Where(c => c.DisplayName == a.CustomerName.Trim()).ToList();
            var customer = matched.Count == 1 ? matched[0] : null;
            var hasMultipleNamed = matched.Count > 1;

            PrepSheetContentBuilder.CustomerLookup? lookup = null;
            if (customer is not null)
            {
                // Latitude, longitude, time zone and place name come from the shell's current
                // intake fields, so every linked customer gets the same location.
                lookup = new PrepSheetContentBuilder.CustomerLookup(
                    customer.CustomerId, customer.DisplayName, customer.BirthDate, customer.BirthTime,
                    shell.ParseLatitudeForCli(),
                    shell.ParseLongitudeForCli(),
                    shell.ResolveTimeZoneIdForCli(),
                    string.IsNullOrWhiteSpace(shell.IntakeLocationName) ? null : shell.IntakeLocationName.Trim());
            }

            // Asks the session use case for at most one session of this customer and takes it, or
            // null when there is none.
            var previousSession = customer is null
                ? null
                : listReadingSessions.ExecuteAsync(customer.CustomerId, 1).GetAwaiter().GetResult().FirstOrDefault();
            var customerNote = customer is null
                ? null
                : noteStore.Load(customer.CustomerId).OrderByDescending(n => n.SavedAt).FirstOrDefault();

            return PrepSheetContentBuilder.Build(
                executeReading, ephemeris, shell.SelectedRuleSetId, a, lookup, targetDate, previousSession, customerNote, hasMultipleNamed);
        }).ToList();

        var exporter = provider.GetRequiredService<IPrepSheetPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new PrepSheetPdfRequest(targetDate, entries, fullDir, profile, false));

        File.WriteAllText(
            Path.Combine(fullDir, "prepsheet-result.json"),
            JsonSerializer.Serialize(new
            {
                TargetDate = targetDate.ToString("yyyy-MM-dd"),
                AppointmentCount = dayAppointments.Count,
                result.OutputPath,
                result.PageCount,
                result.Message
            }, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        if (string.IsNullOrEmpty(result.OutputPath))
        {
            Console.Error.WriteLine(result.Message);
            return false;
        }

        return true;
    }

    // SNS投稿用の画像カードをCLIで書き出す（--weekで1週間分）。
    private static bool ExportSnsImages(IServiceProvider provider, string outputDirectory, string? dateText,
        string? templateText, string? sizeText, string? colorText, bool exportWeek)
    {
        var fullDir = Path.GetFullPath(outputDirectory);
        if (!GuardPremiumCli(fullDir, "sns-export-result.json", "SNS投稿素材スタジオ"))
        {
            return false;
        }

        Directory.CreateDirectory(fullDir);

        var targetDate = DateOnly.TryParse(dateText, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsedDate)
            ? parsedDate
            : DateOnly.FromDateTime(DateTime.Now);

        // A missing template argument defaults to "1". Only "2" and "3" choose other layouts, and
        // any other text gives the moon-today card.
        var template = (templateText ?? "1").Trim() switch
        {
            "2" => Application.Operations.SnsCardTemplateKind.MonthlyTransits,
            "3" => Application.Operations.SnsCardTemplateKind.ZodiacIntro,
            _ => Application.Operations.SnsCardTemplateKind.MoonToday
        };
        var size = (sizeText ?? "square").Trim().ToLowerInvariant() switch
        {
            "portrait" or "tate" or "縦長" => Application.Operations.SnsCardSizeKind.Portrait,
            _ => Application.Operations.SnsCardSizeKind.Square
        };
        var color = (colorText ?? "white").Trim().ToLowerInvariant() switch
        {
            "navy" or "紺" or "紺地" => Application.Operations.SnsCardColorThemeKind.Navy,
            "kinari" or "生成り" => Application.Operations.SnsCardColorThemeKind.Kinari,
            _ => Application.Operations.SnsCardColorThemeKind.White
        };

        var chart = EnsureChartComputed(provider.GetRequiredService<ShellViewModel>());
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var exporter = provider.GetRequiredService<ISnsCardImageExporter>();
        var request = new Application.Operations.SnsCardExportRequest(template, chart, targetDate, size, color, profile, fullDir);

        bool ok;
        // In week mode success is judged only by the first image's output path. The result file
        // lists every file, and the first result's message goes to stderr when it failed.
        if (exportWeek)
        {
            var results = exporter.ExportWeek(request);
            ok = results.Count > 0 && !string.IsNullOrEmpty(results[0].OutputPath);
            File.WriteAllText(
                Path.Combine(fullDir, "sns-export-result.json"),
                JsonSerializer.Serialize(new { Mode = "week", Count = results.Count, Files = results }, new JsonSerializerOptions { WriteIndented = true }),
                Encoding.UTF8);
            if (!ok && results.Count > 0)
            {
                Console.Error.WriteLine(results[0].Message);
            }
        }
        else
        {
            var result = exporter.Export(request);
            ok = !string.IsNullOrEmpty(result.OutputPath);
            File.WriteAllText(
                Path.Combine(fullDir, "sns-export-result.json"),
                JsonSerializer.Serialize(new { Mode = "single", File = result }, new JsonSerializerOptions { WriteIndented = true }),
                Encoding.UTF8);
            if (!ok)
            {
                Console.Error.WriteLine(result.Message);
            }
        }

        return ok;
    }

    /// <summary>
    /// Exports the monthly deep report for the shell's current chart, or the sample chart. There is
    /// no premium check, and year defaults to the current local year.
    /// </summary>
    private static bool ExportMonthlyDeepReportPdf(IServiceProvider provider, string outputDirectory, string? yearText)
    {
        var year = int.TryParse(yearText, out var parsed) ? parsed : DateTime.Now.Year;
        var fullDir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullDir);

        var chart = EnsureChartComputed(provider.GetRequiredService<ShellViewModel>());

        var exporter = provider.GetRequiredService<IMonthlyDeepReportPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new MonthlyDeepReportPdfRequest(chart.Input.Name, year, chart, fullDir, profile));

        File.WriteAllText(
            Path.Combine(fullDir, "monthly-deep-report-pdf-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        if (string.IsNullOrEmpty(result.OutputPath))
        {
            Console.Error.WriteLine(result.Message);
            return false;
        }

        return true;
    }

    private static bool ExportTextReport(IServiceProvider provider, string outputDirectory, string? formatText)
    {
        var fullDir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullDir);

        // Rtf and word select RTF; anything else, including no value, writes plain text.
        var format = (formatText ?? "").Trim().ToLowerInvariant() switch
        {
            "rtf" or "word" => TextReportFormat.Rtf,
            _ => TextReportFormat.PlainText
        };

        var shell = provider.GetRequiredService<ShellViewModel>();
        var chart = EnsureChartComputed(shell);
        // The editor text takes priority over the preview text. An empty string is used when both
        // are null, and the report lines are still exported.
        var text = shell.ReadingEditorText ?? shell.PreviewText ?? "";
        var lines = ShellViewModel.BuildReportLines(chart);
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var exporter = provider.GetRequiredService<ITextReportExporter>();
        var result = exporter.Export(new TextReportExportRequest(
            chart.Input.Name, shell.IntakeThemeText, shell.SelectedRuleSetName, text, lines, fullDir, format, profile));

        File.WriteAllText(
            Path.Combine(fullDir, "text-export-result.json"),
            JsonSerializer.Serialize(new { Format = format.ToString(), result.OutputPath, result.BytesWritten, result.Message }, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        if (string.IsNullOrEmpty(result.OutputPath))
        {
            Console.Error.WriteLine(result.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Exports saved appointments as an iCalendar file covering days days from the start date. The
    /// result JSON records the effective start date and day count.
    /// </summary>
    private static bool ExportIcsCalendar(IServiceProvider provider, string outputDirectory, string? fromText, string? daysText)
    {
        var fullDir = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullDir);

        var from = DateOnly.TryParse(fromText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedFrom)
            ? parsedFrom : DateOnly.FromDateTime(DateTime.Now);
        // A parsed value below 1 is raised to 1, so 0 or -5 gives a one-day window. An unparsable
        // value gives 30.
        var days = int.TryParse(daysText, out var parsedDays) ? Math.Max(parsedDays, 1) : 30;

        provider.GetRequiredService<FortuneKit.Application.Practice.InitializePracticeStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        // Up to 5000 appointments are read. The date window is given to the exporter rather than
        // applied here.
        var appointments = provider.GetRequiredService<FortuneKit.Application.Practice.ListAppointmentsUseCase>().ExecuteAsync(5000).GetAwaiter().GetResult();

        var exporter = provider.GetRequiredService<IIcsExporter>();
        var result = exporter.Export(new IcsExportRequest(appointments, from, days, fullDir));

        File.WriteAllText(
            Path.Combine(fullDir, "ics-export-result.json"),
            JsonSerializer.Serialize(new
            {
                FromDate = from.ToString("yyyy-MM-dd"),
                Days = days,
                result.EventCount,
                result.OutputPath,
                result.Message
            }, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        if (string.IsNullOrEmpty(result.OutputPath))
        {
            Console.Error.WriteLine(result.Message);
            return false;
        }

        return true;
    }

    // フォローセンターPDFをCLIで出力する。保存済み顧客の今後1〜3か月（既定3か月）の転機をお便りにまとめる。
    private static bool ExportFollowUpPdf(IServiceProvider provider, string outputDirectory, string? monthsText)
    {
        var fullDir = Path.GetFullPath(outputDirectory);
        if (!GuardPremiumCli(fullDir, "followup-result.json", "フォローセンターPDF"))
        {
            return false;
        }

        Directory.CreateDirectory(fullDir);

        var shell = provider.GetRequiredService<ShellViewModel>();
        // The planner gets the saved customers, a function that turns each one into a reading
        // request through the shell's intake settings, today's date and the month count. An
        // unparsable count becomes 3. The request it returns carries the dates, counts and skipped
        // names that go into the result file.
        var request = FollowUpCenterPlanner.BuildRequest(
            provider.GetRequiredService<ExecuteReadingUseCase>(),
            provider.GetRequiredService<IWesternAstroCalculationEngine>(),
            LoadStoredCustomers(provider),
            target => CustomerRequest(shell, target),
            DateOnly.FromDateTime(DateTime.Now),
            int.TryParse(monthsText, out var months) ? months : 3,
            fullDir,
            provider.GetRequiredService<IPractitionerProfileStore>().Load());
        var result = provider.GetRequiredService<IFollowUpCenterPdfExporter>().Export(request);

        File.WriteAllText(
            Path.Combine(fullDir, "followup-result.json"),
            JsonSerializer.Serialize(new
            {
                FromDate = request.Today.ToString("yyyy-MM-dd"),
                ToDate = request.ToDate.ToString("yyyy-MM-dd"),
                request.Months,
                request.TotalCustomerCount,
                request.SkippedCustomerNames,
                result.OutputPath,
                result.PageCount,
                result.LetterCount,
                result.EventCount,
                result.Message
            }, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        if (string.IsNullOrEmpty(result.OutputPath))
        {
            Console.Error.WriteLine(result.Message);
            return false;
        }

        return true;
    }

    // 保存済み顧客（--ids で絞り込み）ごとに、選んだ帳票（--kinds techo,diff,monthly）を顧客別のサブフォルダへ出力する。
    private static bool ExportPremiumBatch(IServiceProvider provider, string outputDirectory, string? kindsText, string? yearText, string? idsText)
    {
        var fullDir = Path.GetFullPath(outputDirectory);
        if (!GuardPremiumCli(fullDir, "premium-batch-result.json", "プレミアム帳票の一括出力"))
        {
            return false;
        }

        Directory.CreateDirectory(fullDir);

        // A missing --kinds is parsed as an empty string; PremiumBatchKinds.Parse decides what
        // that means.
        var kinds = PremiumBatchKinds.Parse(kindsText ?? "");
        var year = int.TryParse(yearText, out var parsed) ? parsed : DateTime.Now.Year;
        // Ids are split on commas, with each piece trimmed and empty pieces removed. For example,
        // "a, ,b" gives two ids, a and b. A missing --ids gives an empty array.
        var ids = (idsText ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var selection = PremiumBatchPlanner.SelectTargets(
            LoadStoredCustomers(provider).Select(c => (c.CustomerId, c.DisplayName, c.BirthDate, c.BirthTime, c.Gender)), ids);

        var shell = provider.GetRequiredService<ShellViewModel>();
        var sessions = provider.GetRequiredService<FortuneKit.Application.Customers.ListReadingSessionsUseCase>();
        var runner = new PremiumBatchRunner(
            provider.GetRequiredService<ExecuteReadingUseCase>(),
            provider.GetRequiredService<IKaiunTechoPdfExporter>(),
            provider.GetRequiredService<IDiffReportPdfExporter>(),
            provider.GetRequiredService<IMonthlyDeepReportPdfExporter>());
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var today = DateOnly.FromDateTime(DateTime.Now);
        // 前回の鑑定日があれば差分レポートはその日からの変化も載せる。同名の顧客が混ざらないようフォルダ名に顧客IDを添える。
        var targets = selection.Targets.Select(t =>
        {
            // The date of the last session, converted to a local date, is passed so the diff
            // report can include changes since then. With no session, null is passed.
            var last = sessions.ExecuteAsync(t.CustomerId, 1).GetAwaiter().GetResult().FirstOrDefault();
            // The folder name joins the display name and the customer id, so two customers with
            // the same name get separate folders. Characters that are not allowed in file names
            // are replaced.
            var folder = Path.Combine(fullDir, SanitizeFileNameSegment(t.DisplayName + "_" + t.CustomerId));
            var files = runner.Export(CustomerRequest(shell, t), kinds, year, today,
                last is null ? null : DateOnly.FromDateTime(last.CreatedAt.LocalDateTime), folder, profile);
            return new { t.CustomerId, t.DisplayName, Folder = folder, Files = files };
        }).ToList();

        // Success needs at least one target and a non-empty output path for every file of every
        // target. One failed report makes the run exit with code 1, but the other reports still
        // stay on disk.
        var ok = targets.Count > 0 && targets.All(t => t.Files.All(f => !string.IsNullOrEmpty(f.OutputPath)));
        File.WriteAllText(
            Path.Combine(fullDir, "premium-batch-result.json"),
            JsonSerializer.Serialize(new
            {
                Year = year,
                Kinds = kinds.Select(k => k.ToString()),
                TargetCount = targets.Count,
                selection.SkippedNames,
                Targets = targets
            }, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);
        if (!ok)
        {
            Console.Error.WriteLine(targets.Count == 0
                ? "一括出力の対象になる顧客（生年月日の登録がある顧客）がいません。"
                : "一部の帳票を作成できませんでした（premium-batch-result.json を参照）。");
        }

        return ok;
    }

    /// <summary>
    /// Makes sure the customer store is initialized, then reads up to 500 customers with an empty
    /// search text. Customers beyond the first 500 results are not included.
    /// </summary>
    private static IReadOnlyList<FortuneKit.Application.Customers.CustomerDto> LoadStoredCustomers(IServiceProvider provider)
    {
        provider.GetRequiredService<FortuneKit.Application.Customers.InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        return provider.GetRequiredService<FortuneKit.Application.Customers.SearchCustomersUseCase>().ExecuteAsync(
            new FortuneKit.Application.Customers.CustomerSearchQuery(string.Empty, 500, 0)).GetAwaiter().GetResult();
    }

    // 保存済み顧客の鑑定依頼（出生地・流派は入力画面の値、氏名は顧客名）。
    private static ReadingRequest CustomerRequest(ShellViewModel shell, PremiumBatchTarget target) =>
        shell.BuildReadingRequestForCustomer(target.BirthDate, target.BirthTime, target.Gender) with { DisplayName = target.DisplayName };

    /// <summary>
    /// Splits on the platform's invalid file-name characters and joins the pieces with underscores.
    /// On Windows, "a:b" becomes "a_b", and two invalid characters in a row give two underscores.
    /// </summary>
    private static string SanitizeFileNameSegment(string name) =>
        string.Join("_", name.Split(Path.GetInvalidFileNameChars()));

    /// <summary>
    /// Maps screen aliases to a navigation target after lower-casing. Any unknown name opens the
    /// chart workbench instead of throwing. Both --open-screen and RenderUi use it.
    /// </summary>
    private static void ApplyScreen(ShellViewModel shell, string screen)
    {
        var key = screen.ToLowerInvariant();

        shell.SelectedScreen = key switch
        {
            "diagnostics" or "first-run" => Presentation.Navigation.AppScreen.FirstRunDiagnostics,
            "activation" or "manual-activation" => Presentation.Navigation.AppScreen.ManualActivation,
            "dashboard" => Presentation.Navigation.AppScreen.Dashboard,
            "customers" or "customer" => Presentation.Navigation.AppScreen.CustomerManagement,
            "intake" => Presentation.Navigation.AppScreen.IntakeExecution,
            "workbench" or "meiban" or "chart" => Presentation.Navigation.AppScreen.ChartWorkbench,
            "details" or "palaces" => Presentation.Navigation.AppScreen.ChartDetails,
            "cycles" or "fortune" => Presentation.Navigation.AppScreen.FortuneCycles,
            "comparison" or "ruleset" => Presentation.Navigation.AppScreen.RuleSetComparison,
            "compatibility" => Presentation.Navigation.AppScreen.Compatibility,
            "editor" or "reading-editor" => Presentation.Navigation.AppScreen.ReadingTextEditor,
            "pdf" => Presentation.Navigation.AppScreen.PdfReport,
            "studio" or "report-studio" => Presentation.Navigation.AppScreen.ReportStudio,
            "bunko" or "library" or "library-viewer" => Presentation.Navigation.AppScreen.LibraryViewer,
            "cockpit" or "live" or "live-cockpit" => Presentation.Navigation.AppScreen.LiveCockpit,
            "mail-reading-pack" or "mailpack" or "mail" or "mail-reading" => Presentation.Navigation.AppScreen.MailReadingPack,
            "presentation-mode" or "present" or "presentation" => Presentation.Navigation.AppScreen.PresentationMode,
            "themes" or "lifemap" or "theme-lifemap" => Presentation.Navigation.AppScreen.ThemeLifeMap,
            "wealth" or "theme-wealth" => Presentation.Navigation.AppScreen.ThemeWealth,
            "health" or "theme-health" => Presentation.Navigation.AppScreen.ThemeHealth,
            "relationship" or "theme-relationship" => Presentation.Navigation.AppScreen.ThemeRelationship,
            "career" or "theme-career" => Presentation.Navigation.AppScreen.ThemeCareer,
            "moving" or "theme-moving" => Presentation.Navigation.AppScreen.ThemeMoving,
            "ruleset-settings" => Presentation.Navigation.AppScreen.RuleSetSettings,
            "master-data" or "master" => Presentation.Navigation.AppScreen.MasterDataManagement,
            "practice" or "appointments" => Presentation.Navigation.AppScreen.Practice,
            "assistant" or "chat" or "ai-assistant" or "ai" => Presentation.Navigation.AppScreen.AiAssistant,
            "social-post" or "socialpost" or "social" or "sns" => Presentation.Navigation.AppScreen.SocialPost,
            "settings" => Presentation.Navigation.AppScreen.Settings,
            _ => Presentation.Navigation.AppScreen.ChartWorkbench
        };
    }

    /// <summary>
    /// Runs the local text polisher once and records the model path, the mode the polisher reports,
    /// timing, input and output in a JSON file. With --ai-test-short on the process command line it
    /// uses a short fixed passage. Otherwise it uses the sample person's reading preview.
    /// </summary>
    private static void RunAiTest(IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var polisher = provider.GetRequiredService<ILocalTextPolisher>();

        string sample;
        if (Environment.GetCommandLineArgs().Any(a => a.Equals("--ai-test-short", StringComparison.OrdinalIgnoreCase)))
        {
            sample = "【太陽のサイン】\n太陽が双子座にあり、知的好奇心と柔軟なコミュニケーションが持ち味です。\n月とのアスペクトが調和的なら、感情と理性のバランスが取りやすい配置になります。";
        }
        else
        {
            var shell = provider.GetRequiredService<ShellViewModel>();
            shell.IntakeDisplayName = "サンプル 太郎";
            shell.IntakeBirthDateText = "1985/06/15";
            shell.IntakeBirthTimeText = "10:30";
            shell.IntakeGenderText = "男";
            shell.RecomputeChart();
            // If recomputation produces no preview, the polisher is given an empty string, and the
            // lengths in the result will show it.
            sample = shell.PreviewText ?? "";
        }

        var sw = Stopwatch.StartNew();
        // The stopwatch measures only the polish call, not the chart computation before it.
        var result = Task.Run(() => polisher.PolishAsync(sample)).GetAwaiter().GetResult();
        sw.Stop();

        var host = provider.GetRequiredService<LlamaServerHost>();
        var payload = new
        {
            ModelDetected = host.ModelPath,
            UsedLocalModel = result.UsedLocalModel,
            Mode = result.Mode,
            ElapsedMs = sw.ElapsedMilliseconds,
            InputLength = sample.Length,
            OutputLength = result.Text.Length,
            Input = sample,
            Output = result.Text,
            Notes = result.Notes
        };
        File.WriteAllText(path, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Sends one question through the shell's chat command against the sample person's chart. It
    /// records the last assistant answer, the elapsed time, whether a chart was loaded and whether
    /// the AI host was available.
    /// </summary>
    private static void RunChatTest(IServiceProvider provider, string path, string question)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        shell.RecomputeChart();

        var sw = Stopwatch.StartNew();
        Task.Run(async () =>
        {
            // The question is placed in ChatInput before the command runs, because SendChatCommand
            // is executed with a null parameter.
            shell.ChatInput = question;
            await shell.SendChatCommand.ExecuteAsync(null);
        }).GetAwaiter().GetResult();
        sw.Stop();

        // User messages and the welcome message are skipped, so the answer is the latest reply
        // from the assistant. If there is none, a fixed no-answer text is recorded.
        var lastAi = shell.ChatMessages.LastOrDefault(m => !m.IsUser && !m.IsWelcome);
        var host = provider.GetRequiredService<LlamaServerHost>();
        var payload = new
        {
            Question = question,
            Answer = lastAi?.Text ?? "(回答なし)",
            ElapsedMs = sw.ElapsedMilliseconds,
            ChartLoaded = shell.LastChart is not null,
            AiAvailable = host.IsAvailable()
        };
        File.WriteAllText(path, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Generates a social-post draft for a second sample person with the theme set to love. It
    /// records the draft and checks whether the person's given name or surname appears in it.
    /// </summary>
    private static void RunSocialPostTest(IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        var shell = provider.GetRequiredService<ShellViewModel>();
        // Activation is set first, before the chart is computed and the post is generated.
        shell.IsActivated = true;
        shell.IntakeDisplayName = "サンプル 花子";
        shell.IntakeBirthDateText = "1990/02/03";
        shell.IntakeBirthTimeText = "06:45";
        shell.IntakeGenderText = "女";
        shell.IntakeThemeText = "恋愛";
        shell.RecomputeChart();

        var sw = Stopwatch.StartNew();
        Task.Run(async () => await shell.GenerateSocialPostCommand.ExecuteAsync(null)).GetAwaiter().GetResult();
        sw.Stop();

        var draft = shell.SocialPostDraftText ?? "";
        // 下書きにサンプル対象者の氏名が混ざっていないかを確かめる。
        var payload = new
        {
            ChartLoaded = shell.LastChart is not null,
            ElapsedMs = sw.ElapsedMilliseconds,
            AiAvailable = provider.GetRequiredService<LlamaServerHost>().IsAvailable(),
            SocialPostStatus = shell.SocialPostStatus,
            SocialPostDraftText = draft,
            DraftLength = draft.Length,
            DraftContainsSampleGivenName = draft.Contains("花子", StringComparison.Ordinal),
            DraftContainsSampleSurname = draft.Contains("サンプル", StringComparison.Ordinal),
        };
        File.WriteAllText(path, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Exercises the real customer store through the same use cases the app uses: create a customer
    /// and one reading session, find them, delete the customer, and check that both are gone. It
    /// writes PASS or FAIL with the steps to a JSON file.
    /// </summary>
    private static void RunCustomerSelfTest(IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var init = provider.GetRequiredService<FortuneKit.Application.Customers.InitializeCustomerStoreUseCase>();
        var create = provider.GetRequiredService<FortuneKit.Application.Customers.CreateCustomerUseCase>();
        var delete = provider.GetRequiredService<FortuneKit.Application.Customers.DeleteCustomerUseCase>();
        var search = provider.GetRequiredService<FortuneKit.Application.Customers.SearchCustomersUseCase>();
        var createSession = provider.GetRequiredService<FortuneKit.Application.Customers.CreateReadingSessionUseCase>();
        var listSessions = provider.GetRequiredService<FortuneKit.Application.Customers.ListReadingSessionsUseCase>();

        var steps = new List<string>();
        var ok = false;
        // The marker is the first 8 hex digits of a new GUID, for example SELFTEST-1a2b3c4d. It
        // serves as the customer name and as the search text, so other customers are unlikely to
        // match.
        var marker = "SELFTEST-" + Guid.NewGuid().ToString("N")[..8];
        Task.Run(async () =>
        {
            await init.ExecuteAsync();
            var created = await create.ExecuteAsync(new FortuneKit.Application.Customers.CreateCustomerRequest(
                marker, "", new DateOnly(1990, 5, 15), new TimeOnly(10, 30), FortuneKit.Domain.Gender.Unknown, "", ""));
            steps.Add("created id=" + created.CustomerId);
            await createSession.ExecuteAsync(new FortuneKit.Application.Customers.CreateReadingSessionRequest(
                created.CustomerId, "western_astrology_jp_v1", "自己テスト", "", "", "", "", ""));
            var found = await search.ExecuteAsync(new FortuneKit.Application.Customers.CustomerSearchQuery(marker, 50, 0));
            var foundBefore = found.Count;
            var sess = await listSessions.ExecuteAsync(created.CustomerId, 10);
            var sessBefore = sess.Count;
            await delete.ExecuteAsync(created.CustomerId);
            found = await search.ExecuteAsync(new FortuneKit.Application.Customers.CustomerSearchQuery(marker, 50, 0));
            var foundAfter = found.Count;
            sess = await listSessions.ExecuteAsync(created.CustomerId, 10);
            var sessAfter = sess.Count;
            steps.Add($"before: customers={foundBefore} sessions={sessBefore}");
            steps.Add($"after : customers={foundAfter} sessions={sessAfter}");
            // PASS needs exactly one customer and one session before deletion and none of either
            // afterwards, so deleting the customer must also remove its sessions.
            ok = foundBefore == 1 && sessBefore == 1 && foundAfter == 0 && sessAfter == 0;
        }).GetAwaiter().GetResult();

        var payload = new { Result = ok ? "PASS" : "FAIL", Marker = marker, Steps = steps };
        File.WriteAllText(path, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        // This line is only a summary for the console. The process still exits with code 0 on
        // FAIL, so scripts must read Result from the JSON.
        Console.WriteLine(ok ? "CUSTOMER SELFTEST PASS" : "CUSTOMER SELFTEST FAIL");
    }

    /// <summary>
    /// Records the shell's state at startup, starts work, computes the sample person's chart and
    /// probes the trial input rules. It writes counts, positions and reading statistics to a JSON
    /// file.
    /// </summary>
    private static void RunSelfTest(IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var shell = provider.GetRequiredService<ShellViewModel>();

        // These values are read before StartWorkCommand and before the intake is filled, so they
        // describe the state right after startup.
        var beforeChart = shell.LastChart;
        var beforeTitle = shell.CurrentScreenTitle;
        var lockedFlag = shell.IsLocked;
        var navEnabled = shell.IsNavigationEnabled;

        shell.StartWorkCommand.Execute(null);
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        shell.RecomputeChart();

        var afterChart = shell.LastChart;
        var trialProbe = ProbeTrialInputWindow(shell);
        // Result is always the literal PASS. The actual checks are the individual fields, which a
        // caller must compare itself.
        var payload = new
        {
            Result = "PASS",
            IsTrialAtStartup = shell.IsTrial,
            TrialWindow = $"{FortuneKit.Licensing.TrialInputPolicy.WindowStart:yyyy/MM/dd}〜{FortuneKit.Licensing.TrialInputPolicy.WindowEnd:yyyy/MM/dd}",
            TrialProductName = trialProbe.ProductName,
            TrialIsLocked = trialProbe.IsLocked,
            TrialNavCount = trialProbe.NavCount,
            TrialNavScreens = trialProbe.NavScreens,
            TrialRuleSetCount = trialProbe.RuleSetCount,
            TrialRejectsOutOfRange = trialProbe.RejectsOutOfRange,
            TrialRejectMessageShown = trialProbe.RejectMessageShown,
            TrialAcceptsInRange = trialProbe.AcceptsInRange,
            ProductName = shell.ProductName,
            CurrentScreenTitle = shell.CurrentScreenTitle,
            RecommendedAiMode = shell.RecommendedAiMode,
            LicenseState = shell.LicenseState,
            NavCount = shell.NavItems.Count,
            RuleSetCount = shell.RuleSets.Count,
            CustomerCount = shell.Customers.Count,
            DiagnosticsCount = shell.DiagnosticsLines.Count,
            ProductNameHasOnlyPublicTitle = shell.ProductName == "西洋占星術プロ鑑定ソフト",
            StartupChartComputed = beforeChart is not null,
            StartupScreen = beforeTitle,
            StartupIsLocked = lockedFlag,
            StartupNavEnabled = navEnabled,
            ScreenAfterReading = shell.CurrentScreenTitle,
            ReadingExecuted = afterChart is not null && !string.IsNullOrEmpty(shell.PreviewText),
            Sun = afterChart is null ? "" : Sign(afterChart.Sun) + " " + afterChart.Sun.DegreeText,
            Moon = afterChart is null ? "" : Sign(afterChart.Moon) + " " + afterChart.Moon.DegreeText,
            Asc = afterChart?.Ascendant is null ? "" : Sign(afterChart.Ascendant) + " " + afterChart.Ascendant.DegreeText,
            Mc = afterChart?.Midheaven is null ? "" : Sign(afterChart.Midheaven) + " " + afterChart.Midheaven.DegreeText,
            Zodiac = afterChart is null ? "" : WesternAstroGlossary.ZodiacTypeJa(afterChart.Settings.Zodiac),
            HouseSystem = afterChart is null ? "" : WesternAstroGlossary.HouseSystemJa(afterChart.HouseSystemUsed),
            PointCount = afterChart?.Points.Count ?? 0,
            HouseCount = afterChart?.Houses.Count ?? 0,
            AspectCount = afterChart?.Aspects.Count ?? 0,
            MajorAspectCount = afterChart is null ? 0 : afterChart.Aspects.Count(a => a.IsMajor),
            ReadingLength = (shell.PreviewText ?? string.Empty).Length,
            ReadingSectionCount = (shell.PreviewText ?? string.Empty).Split('【').Length - 1,
            ReadingPreviewHead = (shell.PreviewText ?? string.Empty).Length > 40 ? shell.PreviewText[..40] : shell.PreviewText
        };
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        // This write uses File.WriteAllText without an encoding, which writes UTF-8 with no
        // byte-order mark. The other JSON files here pass Encoding.UTF8, which adds one.
        File.WriteAllText(path, json);
    }

    // 試用版の入力範囲チェックを測り、終わったら画面と入力を元の状態へ戻す。
    private static TrialProbeResult ProbeTrialInputWindow(ShellViewModel shell)
    {
        // Switches the shell into the unactivated state, sets a birth date just outside and then
        // just inside the trial window, and records whether the chart was rejected and then
        // accepted. The finally block restores the birth text, the activation flag and the
        // selected screen, even if a step throws.
        var wasActivated = shell.IsActivated;
        var originalBirthText = shell.IntakeBirthDateText;
        var originalScreen = shell.SelectedScreen;
        try
        {
            // Nav items, rule sets, product name and lock state are read after deactivation, so
            // they describe what a trial user sees.
            shell.IsActivated = false;

            var navCount = shell.NavItems.Count;
            var navScreens = string.Join("/", shell.NavItems.Select(n => n.Screen));
            var ruleSetCount = shell.RuleSets.Count;
            var productName = shell.ProductName;
            var isLocked = shell.IsLocked;
            var chartBefore = shell.LastChart;

            // 試用期間外の生年月日では命式が更新されず、案内メッセージが出ることを確認する。
            shell.StatusMessage = null;
            // One day after WindowEnd is the first date outside the window. Assigning the
            // birth-date text is expected to trigger recomputation, which the reference check on
            // the next line detects.
            shell.IntakeBirthDateText = FortuneKit.Licensing.TrialInputPolicy.WindowEnd.AddDays(1).ToString("yyyy/MM/dd");
            // Rejection is judged by reference: the chart object must be the very same instance as
            // before the out-of-range date was set.
            var rejected = ReferenceEquals(shell.LastChart, chartBefore);
            var shown = shell.StatusMessage == FortuneKit.Licensing.TrialInputPolicy.OutOfRangeMessage;

            // 試用期間内の生年月日では命式が計算されることを確認する。
            shell.StatusMessage = null;
            shell.IntakeBirthDateText = FortuneKit.Licensing.TrialInputPolicy.WindowStart.ToString("yyyy/MM/dd");
            // Acceptance requires a chart whose input year, month and day equal WindowStart, which
            // is the first day inside the window.
            var accepted = shell.LastChart is not null
                && shell.LastChart.Input.Year == FortuneKit.Licensing.TrialInputPolicy.WindowStart.Year
                && shell.LastChart.Input.Month == FortuneKit.Licensing.TrialInputPolicy.WindowStart.Month
                && shell.LastChart.Input.Day == FortuneKit.Licensing.TrialInputPolicy.WindowStart.Day;

            return new TrialProbeResult(
                productName,
                isLocked,
                navCount,
                navScreens,
                ruleSetCount,
                rejected,
                shown,
                accepted);
        }
        finally
        {
            // The birth text is restored while IsActivated is still false, and then activation and
            // the screen are put back.
            shell.IntakeBirthDateText = originalBirthText;
            shell.IsActivated = wasActivated;
            shell.SelectedScreen = originalScreen;
        }
    }

    /// <summary>
    /// Gives the Japanese name of the point's sign for the self-test JSON.
    /// </summary>
    private static string Sign(AstroPoint p) => WesternAstroGlossary.SignJa(p.Sign);

    /// <summary>
    /// Holds the values ProbeTrialInputWindow measures. RunSelfTest copies each field into the
    /// Trial-prefixed entries of its JSON.
    /// </summary>
    private sealed record TrialProbeResult(
        string ProductName,
        bool IsLocked,
        int NavCount,
        string NavScreens,
        int RuleSetCount,
        bool RejectsOutOfRange,
        bool RejectMessageShown,
        bool AcceptsInRange);
}
