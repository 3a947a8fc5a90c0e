/*
 * Test helper: the services composed as App.ConfigureServices composes them, line for line for
 * the net10.0 parts (the desktop's SNS card image exporter and window are left out), with every
 * data and JSON file in a temporary folder, the public key of a test key pair (SellerKey) for the
 * licence manager, the local AI switched off (options whose variables are unset and whose model is
 * absent) and the test's own save-location picker and confirmation dialog. Each instance is a
 * fresh install: Shell() resolves the ShellViewModel as App does; Dispose deletes the folder. App
 * sets the process-wide PremiumReadingLibrary.Enabled first, so test classes using this join the
 * "PremiumReadingLibrary" collection, and Dispose restores the flag.
 */
using System.Security.Cryptography;
using FortuneKit.Application.Operations;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.LocalAi;
using FortuneKit.Presentation.Services;
using FortuneKit.Security;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Application.RuleSets;
using WesternAstroPro.Core.Services;
using WesternAstroPro.Desktop;
using WesternAstroPro.Pdf;
using WesternAstroPro.Presentation.Navigation;
using WesternAstroPro.Presentation.ViewModels;
using WesternAstroPro.Rulesets;
using WesternAstroPro.Text;
using WesternAstroPro.Text.Library;

namespace WesternAstroPro.Tests.Presentation;

/// <summary>
/// Every instance owns a new temporary folder and key pair, so two compositions never share files,
/// a licence token or a database; tests that need a second start reuse one composition's Provider
/// instead of making another.
/// </summary>
internal sealed class ShellComposition : IDisposable
{
    private readonly bool _premiumLibraryWas = PremiumReadingLibrary.Enabled;

    public ShellComposition()
    {
        // App sets this before it composes the services; Dispose restores it.
        PremiumReadingLibrary.Enabled = AppEdition.IsPremium;
        var services = new ServiceCollection();
        // Dir, SellerKey, Picker and Dialog are already set by their initializers here, so
        // ConfigureServices can capture them in the factory lambdas below.
        ConfigureServices(services);
        // Singletons registered by type or factory are built lazily on first resolution, so no
        // service touches the temporary folder until Shell() or a GetRequiredService call.
        Provider = services.BuildServiceProvider();
    }

    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder on each call, so File() and every
    /// store path point into an empty folder.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("wap-shell-").FullName;
    public ECDsa SellerKey { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public TestSaveLocationPicker Picker { get; } = new();
    public TestConfirmationDialog Dialog { get; } = new();
    /// <summary>
    /// Disposing it disposes the singletons the container itself created, including the
    /// SQLite-backed services.
    /// </summary>
    public ServiceProvider Provider { get; }
    /// <summary>
    /// The token sits inside the new Dir, so a fresh composition has no token file and the shell
    /// starts unactivated.
    /// </summary>
    public string LicenseTokenPath => File("license-premium.token");

    public ShellViewModel Shell() => Provider.GetRequiredService<ShellViewModel>();

    /// <summary>
    /// Only joins the path; nothing is created, and a relative name with a subfolder, such as Data
    /// plus the database name, stays under Dir.
    /// </summary>
    public string File(string name) => Path.Combine(Dir, name);

    private void ConfigureServices(IServiceCollection services)
    {
        // The "N" format gives 32 hex digits without hyphens, so the first argument differs for
        // every composition.
        var localAi = new LocalAiOptions("WesternAstroProTest-" + Guid.NewGuid().ToString("N"), "WAP_TEST_UNSET_DISABLE",
            "WAP_TEST_UNSET_MODEL", "absent.gguf", "", "", 0);
        // This probe looks at the machine's real LocalApplicationData folder, not at Dir, so the
        // first-run diagnostics lines describe the test machine.
        services.AddSingleton<IEnvironmentProbe>(_ => new SystemEnvironmentProbe("WesternAstroPro"));
        services.AddSingleton<IDiagnosticsService, DiagnosticsService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        // The licence manager receives the public key as SPKI PEM text and reads and writes its
        // token at LicenseTokenPath.
        services.AddSingleton<ILicenseManager>(sp => new LicenseManager(
            sp.GetRequiredService<ILicenseService>(),
            SellerKey.ExportSubjectPublicKeyInfoPem(),
            LicenseTokenPath,
            null));
        services.AddSingleton<IUserRuleSetStore>(_ => new JsonUserRuleSetStore(File("user-ruleset.json")));
        // The catalog is handed the same store singleton that saves the user rule set, so a saved
        // profile shows up in the running catalog.
        services.AddSingleton<IRuleSetCatalog>(sp =>
            new DefaultRuleSetCatalog(sp.GetRequiredService<IUserRuleSetStore>()));
        services.AddSingleton<IWesternAstroCalculationEngine, WesternAstroCalculationEngine>();
        services.AddSingleton<IProfessionalReadingTextGenerator, ProfessionalReadingTextGenerator>();
        services.AddSingleton<IReportLayoutStore>(_ =>
            new JsonReportLayoutStore(File("report-layout.json")));
        services.AddSingleton<IReadingReportExporter, WesternAstroPdfReportExporter>();
        // The previewer is the exporter singleton itself, cast; if that exporter type did not
        // implement IReadingReportPreviewer, this resolution would throw InvalidCastException.
        services.AddSingleton<IReadingReportPreviewer>(sp => (IReadingReportPreviewer)sp.GetRequiredService<IReadingReportExporter>());
        services.AddSingleton<ICockpitNoteStore>(_ =>
            new JsonCockpitNoteStore(File("cockpit-notes.json")));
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
            new JsonMailTemplateStore(File("mail-templates.json")));
        services.AddSingleton<IMailReadingPdfExporter, MailReadingPdfExporter>();
        services.AddSingleton<ILifeMapPdfExporter, LifeMapPdfExporter>();
        services.AddSingleton<IThemeDetailPdfExporter, ThemeDetailPdfExporter>();
        services.AddSingleton<IMonthlyDeepReportPdfExporter, MonthlyDeepReportPdfExporter>();
        services.AddSingleton<ITextReportExporter, TextReportExporter>();
        services.AddSingleton<IIcsExporter, IcsExporter>();

        // One host, built from the switched-off localAi options, is shared by the polisher, the
        // chat service and the social post generator below.
        services.AddSingleton<LlamaServerHost>(_ => new LlamaServerHost(localAi));
        // The polisher gets the shared host together with an OfflineTextPolisher built with the
        // platform's trailer text.
        services.AddSingleton<ILocalTextPolisher>(sp => new LlamaServerTextPolisher(
            sp.GetRequiredService<LlamaServerHost>(),
            WesternAstroAppPlatform.PolisherSystemPrompt,
            new OfflineTextPolisher(WesternAstroAppPlatform.OfflinePolisherTrailer)));
        services.AddSingleton<ILocalAiChat>(sp => new LocalAiChatService(
            sp.GetRequiredService<LlamaServerHost>(),
            WesternAstroAppPlatform.ChatUnavailableGuidance));
        // Transient use cases are new on each resolution, but the host and the other services they
        // take are the shared singletons.
        services.AddTransient<AskAiAssistantUseCase>();
        services.AddSingleton<OfflineSocialPostComposer>();
        // The offline composer is a singleton of its own and is passed into the server-backed
        // generator.
        services.AddSingleton<ISocialPostGenerator>(sp => new LlamaServerSocialPostGenerator(
            sp.GetRequiredService<LlamaServerHost>(),
            sp.GetRequiredService<OfflineSocialPostComposer>()));
        services.AddTransient<GenerateSocialPostUseCase>();
        services.AddSingleton<IPractitionerProfileStore>(_ =>
            new JsonPractitionerProfileStore(
                File("practitioner-profile.json"),
                WesternAstroBranding.DefaultProfile));
        services.AddSingleton<FortuneKit.Application.Startup.IAppStateStore>(_ =>
            new FortuneKit.Application.Startup.JsonAppStateStore(File("app-state.json")));
        services.AddSingleton<ISaveLocationPicker>(Picker);
        services.AddSingleton<IConfirmationDialog>(Dialog);
        // The database goes under Dir\Data with the key the customer tests' TempDatabase uses, and
        // the connection factory, both repositories and the backup service all read this one
        // options object.
        services.AddSingleton(new SqliteDataOptions(File(Path.Combine("Data", "western-astro-pro.db")), WesternAstroPro.Tests.Customers.TempDatabase.Key));
        // The backup service reads its path from the registered options rather than a second copy,
        // so backups always cover this composition's database.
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
        services.AddSingleton<ShellViewModel>();
    }

    /// <summary>
    /// Dispose runs after each test, so the process-wide flag and the temporary files never reach
    /// the next test.
    /// </summary>
    public void Dispose()
    {
        PremiumReadingLibrary.Enabled = _premiumLibraryWas;
        // The provider is disposed before the key and the folder, so no service still holds a
        // connection or the key while they are removed.
        Provider.Dispose();
        SellerKey.Dispose();
        // Pooled SQLite connections can keep the database file open after the provider is gone;
        // clearing every pool releases them so the recursive delete below can remove the file.
        SqliteConnection.ClearAllPools();
        // Recursive delete removes the database, the token and every JSON store written during the
        // test.
        Directory.Delete(Dir, true);
    }
}

/// <summary>The test's folder dialog: answers Folder (null = cancelled) and records each title.</summary>
internal sealed class TestSaveLocationPicker : ISaveLocationPicker
{
    /// <summary>
    /// It starts as null, so a test that never sets it sees every folder pick cancelled.
    /// </summary>
    public string? Folder { get; set; }
    public List<string> Titles { get; } = [];

    public string? PickFolder(string title, string? initialFolder)
    {
        Titles.Add(title);
        return Folder;
    }
}

/// <summary>The test's yes/no dialog: answers Answer and records each message.</summary>
internal sealed class TestConfirmationDialog : IConfirmationDialog
{
    /// <summary>
    /// It starts as true, so every confirmation is accepted unless a test sets it to false.
    /// </summary>
    public bool Answer { get; set; } = true;
    public List<string> Messages { get; } = [];

    public bool Confirm(string title, string message)
    {
        Messages.Add(message);
        return Answer;
    }
}
