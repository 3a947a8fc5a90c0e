/*
 * The base shell's jobs as App starts it: the first-run diagnostics and the start-work step, the
 * trial and its navigation list, manual activation (request code, a token the test key pair issues
 * for it) read again at the next start, the AI assistant and social post on the offline path,
 * locked until activation, and the settings screen's backup and restore.
 */
using System.Buffers.Text;
using System.Text.Json;
using FortuneKit.Application.Customers;
using FortuneKit.Diagnostics;
using FortuneKit.Domain;
using FortuneKit.Licensing;
using Microsoft.Extensions.DependencyInjection;
using WesternAstroPro.Desktop;
using WesternAstroPro.Presentation.Navigation;
using WesternAstroPro.Presentation.ViewModels;

namespace WesternAstroPro.Tests.Presentation;

/// <summary>
/// xUnit runs the classes of one collection one after another, never in parallel, so no two of them
/// change PremiumReadingLibrary.Enabled at the same time.
/// </summary>
[Collection("PremiumReadingLibrary")]
public sealed class ShellLicenceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test starts from its own fresh
    /// install and is cleaned up by Dispose.
    /// </summary>
    private readonly ShellComposition _app = new();

    public void Dispose() => _app.Dispose();

    /// <summary>The app started again on the same data (licence token, app state).</summary>
    private ShellViewModel Restart() => ActivatorUtilities.CreateInstance<ShellViewModel>(_app.Provider);

    [Fact]
    public void FirstRunShowsTheDiagnosticsUntilStartWorkAndOnlyOnce()
    {
        var shell = _app.Shell();

        Assert.Equal(AppScreen.FirstRunDiagnostics, shell.SelectedScreen);
        Assert.False(shell.IsNavigationEnabled);
        // The last diagnostics line names the recommended mode, whichever one this machine gets.
        Assert.Equal($"推奨AIモード: {shell.RecommendedAiMode}", shell.DiagnosticsLines[^1]);
        // Both modes are accepted because the choice depends on the test machine's memory, disk
        // and bitness.
        Assert.Contains(shell.RecommendedAiMode, new[] { DiagnosticsService.LocalAiMode, DiagnosticsService.OfflineMode });
        shell.StartWorkCommand.Execute(null);
        Assert.True(shell.IsNavigationEnabled);
        Assert.Equal(AppScreen.IntakeExecution, shell.SelectedScreen);

        // The restarted shell reads the same app-state store, so the finished first run is
        // remembered: no diagnostics lines, and navigation opens on the intake screen.
        var next = Restart();
        Assert.Empty(next.DiagnosticsLines);
        Assert.True(next.IsNavigationEnabled);
        Assert.Equal(AppScreen.IntakeExecution, next.SelectedScreen);
    }

    [Fact]
    public void ManualActivationTurnsTheTrialIntoTheFullEditionAndIsReadAtTheNextStart()
    {
        var shell = _app.Shell();
        shell.StartWorkCommand.Execute(null);
        // The tuple compares all four trial-state values in a single assertion.
        Assert.Equal((true, false, false, "体験版（未認証）"), (shell.IsTrial, shell.IsActivated, shell.IsLocked, shell.LicenseState));
        Assert.EndsWith("体験版", shell.ProductName);
        // The trial lists exactly these four screens, in this order.
        Assert.Equal([AppScreen.IntakeExecution, AppScreen.ChartWorkbench, AppScreen.ReadingTextEditor, AppScreen.Settings], shell.NavItems.Select(n => n.Screen));
        Assert.True(shell.IsTrialEdition);
        Assert.EndsWith(TrialInputPolicy.RangeNotice, shell.TrialNotice);
        // 1970 lies outside the trial's birth-date range, so the input is refused and the chart
        // keeps year 1985.
        shell.IntakeBirthDateText = "1970/01/01";
        Assert.Equal((TrialInputPolicy.OutOfRangeMessage, 1985), (shell.StatusMessage, shell.LastChart!.Input.Year));
        // The setter does not take true from outside; only a valid token activates.
        shell.IsActivated = true;
        Assert.False(shell.IsActivated);

        shell.LicenseKeyInput = " PRO-0001 ";
        shell.CreateManualRequestCommand.Execute(null);
        // The request code is Base64Url-encoded JSON that carries the licence key and this
        // machine's hash.
        var request = JsonDocument.Parse(Base64Url.DecodeFromChars(shell.ManualRequestCode)).RootElement;
        Assert.Equal("PRO-0001", request.GetProperty("licenseKey").GetString());
        using var stranger = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        // Both tokens are bound to the request's machine hash, so they differ only in the key that
        // signs them.
        string Token(System.Security.Cryptography.ECDsa key) => new LicenseService()
            .IssueToken("PRO-0001", [request.GetProperty("machineHash").GetString()!], key, "purchase").Compact;

        // A token signed by a key the licence manager does not know is refused with a signature
        // message, and the shell stays in trial.
        shell.ActivationTokenInput = Token(stranger);
        shell.ActivateCommand.Execute(null);
        Assert.Contains("署名", shell.StatusMessage);
        Assert.True(shell.IsTrial);

        shell.ActivationTokenInput = Token(_app.SellerKey);
        shell.ActivateCommand.Execute(null);
        Assert.Equal((false, true, false), (shell.IsTrial, shell.IsActivated, shell.IsLocked));
        Assert.Equal("認証済み（ライセンスキー: PRO-0001）", shell.LicenseState);
        Assert.Equal("西洋占星術プロプレミアム鑑定ソフト", shell.ProductName);
        Assert.Equal(AppScreen.Dashboard, shell.SelectedScreen);
        Assert.Contains(shell.NavItems, n => n.Screen == AppScreen.ThemeLifeMap);
        Assert.True(shell.RuleSets.Count > 1);
        Assert.False(shell.IsTrialEdition);
        shell.IntakeBirthDateText = "1970/01/02";
        // The same year refused in trial is accepted once the full edition is active.
        Assert.Equal(1970, shell.LastChart.Input.Year);

        // Activation stored the token at LicenseTokenPath, so the new shell reads it and opens
        // activated on the dashboard.
        var next = Restart();
        Assert.Equal((true, AppScreen.Dashboard), (next.IsActivated, next.SelectedScreen));
    }

    [Fact]
    public async Task AssistantAndSocialPostAnswerOfflineOnceActivatedAndHideTheClientsName()
    {
        var shell = _app.Shell();
        shell.StartWorkCommand.Execute(null);
        // Customers must already hold at least one entry here, or the index throws.
        shell.SelectedCustomer = shell.Customers[0];
        var name = shell.Customers[0].DisplayName;

        shell.ChatInput = "アスペクトって何？";
        await shell.SendChatCommand.ExecuteAsync(null);
        await shell.GenerateSocialPostCommand.ExecuteAsync(null);
        // Index 2 is the reply to the first question, after the welcome message at 0 and the
        // user's question at 1.
        Assert.Contains("ライセンス認証後", shell.ChatMessages[2].Text);
        Assert.Contains("ライセンス認証後", shell.SocialPostStatus);

        // This token names no machine; the later answers show the shell accepts it and activates.
        shell.ActivationTokenInput = new LicenseService().IssueToken("PRO-TEST", [], _app.SellerKey, "purchase").Compact;
        shell.ActivateCommand.Execute(null);
        shell.ChatInput = "アスペクトって何？";
        await shell.SendChatCommand.ExecuteAsync(null);
        // Five messages in all: the welcome, question, locked reply, question again, and the
        // answer after activation.
        Assert.Equal([true, false, false, false, false], shell.ChatMessages.Select(m => m.IsWelcome));
        Assert.Equal([false, true, false, true, false], shell.ChatMessages.Select(m => m.IsUser));
        // The local AI is off in this composition, so the answer is the platform's
        // unavailable-guidance text.
        Assert.Equal(WesternAstroAppPlatform.ChatUnavailableGuidance, shell.ChatMessages[4].Text);
        Assert.Equal("", shell.ChatInput);

        await shell.GenerateSocialPostCommand.ExecuteAsync(null);
        Assert.Equal("テンプレートで下書きを作成しました（AI未使用）。", shell.SocialPostStatus);
        Assert.Contains("太陽:", shell.SocialPostDraftText);
        Assert.EndsWith("#西洋占星術 #ホロスコープ #占い", shell.SocialPostDraftText);
        // The name is cut at the first half-width or full-width (U+3000) space, and that first
        // part must not appear in the post.
        Assert.DoesNotContain(name.Split(' ', '\u3000')[0], shell.SocialPostDraftText);
    }

    [Fact]
    public async Task BackupFromTheSettingsBringsTheCustomersBackOnRestore()
    {
        var shell = _app.Shell();
        var create = _app.Provider.GetRequiredService<CreateCustomerUseCase>();
        var kept = await create.ExecuteAsync(new CreateCustomerRequest("山田 一郎", "やまだ いちろう", new DateOnly(1980, 1, 2), null, Gender.Male, "", ""));
        await create.ExecuteAsync(new CreateCustomerRequest("山田 花子", "やまだ はなこ", new DateOnly(1982, 3, 4), null, Gender.Female, "", ""));
        // Files already in the folder are recorded first, so Except isolates the one backup this
        // command writes.
        var before = Directory.Exists(shell.BackupFolder) ? Directory.GetFiles(shell.BackupFolder) : [];
        shell.CreateBackupCommand.Execute(null);
        var backup = Assert.Single(Directory.GetFiles(shell.BackupFolder).Except(before));
        try
        {
            await _app.Provider.GetRequiredService<DeleteCustomerUseCase>().ExecuteAsync(kept.CustomerId);
            await create.ExecuteAsync(new CreateCustomerRequest("鈴木 次郎", "すずき じろう", new DateOnly(1990, 5, 6), null, Gender.Male, "", ""));

            shell.RestoreBackupPath = backup;
            shell.RestoreBackupCommand.Execute(null);
            // Order sorts the names, so the check ignores list order; the deleted customer is back
            // and the one added after the backup is gone.
            Assert.Equal(["山田 一郎", "山田 花子"], shell.Customers.Select(c => c.DisplayName).Order());
        }
        finally
        {
            // The backup is deleted in finally, whether or not the assertions pass.
            File.Delete(backup);
        }
    }
}
