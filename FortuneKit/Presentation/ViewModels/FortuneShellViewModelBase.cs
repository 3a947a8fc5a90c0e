/*
 * The shared main-window view model every FortuneKit product's shell derives from. It holds the
 * licence state (activated, trial, locked) read from the licence manager, manual activation (the
 * request code for this PC and activation with the seller's token), the status line, the first-run
 * diagnostics and the start-work step, the AI assistant chat and the social-post draft, the PDF
 * save folder, design theme and practitioner profile, and the encrypted backup of the data with its
 * restore (settings screen). The product's shell supplies its names,
 * prompts and navigation targets and reacts to activation changes; it calls InitializeShell at the
 * end of its constructor, once its own state exists. IsActivated can be switched off from outside,
 * but only a licence the manager confirms switches it on.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.Pdf;
using FortuneKit.Presentation.Services;
using FortuneKit.Security;

namespace FortuneKit.Presentation.ViewModels;

/// <summary>AIアシスタントの会話の一行（利用者の質問か、AI の回答・最初の案内か）。</summary>
public sealed record ChatMessage(bool IsUser, string Text, bool IsWelcome = false);

/// <summary>製品共通のメイン画面ビューモデル（ライセンス・体験版・診断・AIアシスタント・SNS投稿・PDF保存先）。</summary>
public abstract partial class FortuneShellViewModelBase : ObservableObject
{
    /// <summary>
    /// Chat and social-post drafting return this text instead of calling the AI whenever
    /// IsAiEnabledForUser is false.
    /// </summary>
    private const string AiLockedMessage = "AIアシスタントとSNS投稿下書きは製品版の機能です。ライセンス認証後にご利用いただけます。";

    /// <summary>
    /// The license status use case is queried again each time IsActivated is set to true, not only
    /// at start-up.
    /// </summary>
    private readonly GetLicenseStatusUseCase _licenseStatus;
    private readonly ActivateLicenseUseCase _activateLicense;
    private readonly CreateManualActivationRequestUseCase _createActivationRequest;
    private readonly RunFirstDiagnosticsUseCase _runDiagnostics;
    private readonly GetStartupRouteUseCase _startupRoute;
    private readonly AskAiAssistantUseCase _askAssistant;
    private readonly GenerateSocialPostUseCase _generateSocialPost;
    private readonly IPractitionerProfileStore _profileStore;
    private readonly CreateBackupUseCase _createBackup;
    private readonly RestoreBackupUseCase _restoreBackup;
    /// <summary>
    /// This backing field for IsActivated is written only through ApplyActivation, which keeps
    /// IsTrial and IsLocked consistent with it.
    /// </summary>
    private bool _isActivated;
    /// <summary>
    /// StartWork sets this flag, and no member here clears it. Until it is set, IsNavigationEnabled
    /// stays false even for an activated licence.
    /// </summary>
    private bool _workStarted;

    protected FortuneShellViewModelBase(
        GetLicenseStatusUseCase licenseStatus,
        ActivateLicenseUseCase activateLicense,
        CreateManualActivationRequestUseCase createActivationRequest,
        RunFirstDiagnosticsUseCase runDiagnostics,
        GetStartupRouteUseCase startupRoute,
        AskAiAssistantUseCase askAssistant,
        GenerateSocialPostUseCase generateSocialPost,
        IPractitionerProfileStore profileStore,
        IAppStateStore appState,
        ISaveLocationPicker saveLocationPicker,
        CreateBackupUseCase createBackup,
        RestoreBackupUseCase restoreBackup)
    {
        _licenseStatus = licenseStatus;
        _activateLicense = activateLicense;
        _createActivationRequest = createActivationRequest;
        _runDiagnostics = runDiagnostics;
        _startupRoute = startupRoute;
        _askAssistant = askAssistant;
        _generateSocialPost = generateSocialPost;
        _profileStore = profileStore;
        _createBackup = createBackup;
        _restoreBackup = restoreBackup;
        AppState = appState;
        SaveLocationPicker = saveLocationPicker;
        // An empty PdfSaveFolder stands for "not chosen". PdfSaveFolderDisplay then shows the
        // default Exports folder instead.
        PdfSaveFolder = appState.GetLastPdfFolder() ?? "";
    }

    // ---------- What the product's shell supplies ----------

    public abstract string ProductName { get; }
    /// <summary>
    /// The constructor does not call InitializeShell. The derived shell must call it once its own
    /// state exists, so that this text and other abstract members are ready when they are read.
    /// </summary>
    public abstract string AssistantIntroText { get; }
    public abstract string AssistantInputPlaceholder { get; }
    /// <summary>ドキュメント配下の製品フォルダー名（既定の保存先に使う）。</summary>
    protected abstract string DocumentsFolderName { get; }
    /// <summary>プロフィールが読めないときの鑑定者プロフィール。</summary>
    protected abstract PractitionerProfile DefaultProfile { get; }
    /// <summary>未認証のまま体験版として使えるか（false なら未認証はロック）。</summary>
    protected abstract bool AllowTrialUsage { get; }
    /// <summary>
    /// This single flag gates both SendChatAsync and GenerateSocialPostAsync.
    /// </summary>
    protected abstract bool IsAiEnabledForUser { get; }
    /// <summary>
    /// The hashtag seeds and forbidden terms are passed unchanged to the social-post use case on
    /// every draft.
    /// </summary>
    protected abstract IReadOnlyList<string> SocialPostHashtagSeeds { get; }
    protected abstract IReadOnlyList<string>? SocialPostForbiddenTerms { get; }
    protected abstract void NavigateToActivation();
    protected abstract void NavigateToDashboard();
    protected abstract void NavigateToDiagnostics();
    protected abstract string BuildAssistantSystemPrompt(string question);
    /// <summary>
    /// The summary may be null, and it is handed to the social-post use case as it is.
    /// </summary>
    protected abstract string? BuildSocialPostTopicSummary();
    /// <summary>
    /// This runs on every ApplyActivation call, even when the activated value has not changed.
    /// </summary>
    protected abstract void OnActivationStateChanged();
    protected abstract void OnDesignThemeChanged();
    /// <summary>復元でデータが入れ替わった後に、画面の一覧を読み直す。</summary>
    protected abstract void OnBackupRestored();

    // ---------- Licence, trial and lock ----------

    public bool IsActivated
    {
        get => _isActivated;
        // Setting false always applies. Setting true calls the status use case and sticks only if
        // it reports an activated licence; otherwise the result is the same as setting false. The
        // && means that setting false makes no status call.
        set => ApplyActivation(value && _licenseStatus.Execute().IsActivated);
    }

    [ObservableProperty] public partial bool IsTrial { get; private set; }
    [ObservableProperty] public partial bool IsLocked { get; private set; }
    [ObservableProperty] public partial string LicenseState { get; private set; } = "";
    [ObservableProperty] public partial string? StatusMessage { get; set; }

    /// <summary>作業開始（初回診断の後）からロックされていない間だけメニューを使える。</summary>
    public bool IsNavigationEnabled => _workStarted && !IsLocked;

    [ObservableProperty] public partial string LicenseKeyInput { get; set; } = "";
    [ObservableProperty] public partial string? ManualRequestCode { get; private set; }
    [ObservableProperty] public partial string ActivationTokenInput { get; set; } = "";

    /// <summary>このPC向けの申請コードを作る（販売者へ送ると認証キーが発行される）。</summary>
    [RelayCommand]
    private void CreateManualRequest()
    {
        // The licence key is trimmed and paired with this PC's fingerprint. The resulting request
        // code is what the user sends on.
        ManualRequestCode = _createActivationRequest.Execute(LicenseKeyInput.Trim(), LicenseManager.MachineFingerprint).RequestCode;
        StatusMessage = "申請コードを作成しました。販売者へお送りください。";
    }

    [RelayCommand]
    private void Activate()
    {
        var status = _activateLicense.Execute(ActivationTokenInput.Trim());
        // The status detail is shown whether or not activation succeeded. LicenseState and the
        // trial and lock flags change only on success.
        StatusMessage = status.Detail;
        if (!status.IsActivated) return;
        LicenseState = status.Detail;
        ApplyActivation(true);
        // After a successful activation the user is taken to the dashboard, whatever screen they
        // were on.
        NavigateToDashboard();
    }

    private void ApplyActivation(bool activated)
    {
        // SetProperty raises the change notification only when the value actually differs. The
        // lines below run every time.
        SetProperty(ref _isActivated, activated, nameof(IsActivated));
        // The three states never overlap. Activated gives neither trial nor lock. Not activated
        // gives trial when the product allows it, otherwise lock.
        IsTrial = !activated && AllowTrialUsage;
        IsLocked = !activated && !AllowTrialUsage;
        // IsNavigationEnabled is computed from IsLocked, so its change must be raised by hand.
        OnPropertyChanged(nameof(IsNavigationEnabled));
        OnPropertyChanged(nameof(ProductName));
        OnActivationStateChanged();
    }

    // ---------- Start-up: diagnostics and start work ----------

    [ObservableProperty] public partial IReadOnlyList<string> DiagnosticsLines { get; private set; } = [];
    /// <summary>
    /// RecommendedAiMode is filled only on the diagnostics route and stays empty when work starts
    /// directly.
    /// </summary>
    [ObservableProperty] public partial string RecommendedAiMode { get; private set; } = "";

    /// <summary>
    /// Reads the licence, then opens the first-run diagnostics on the first start, else starts work
    /// at once. The product's shell calls it last in its constructor.
    /// </summary>
    protected void InitializeShell()
    {
        // The welcome message is added first so that it heads the chat log. IsWelcome marks it
        // apart from real answers.
        ChatMessages.Add(new ChatMessage(false, AssistantIntroText, true));
        var status = _licenseStatus.Execute();
        LicenseState = status.Detail;
        // ApplyActivation is used here rather than the IsActivated setter, so the status just read
        // is applied without querying the licence a second time.
        ApplyActivation(status.IsActivated);
        // Any route other than Diagnostics starts work at once. On the diagnostics route,
        // _workStarted stays false, which keeps the menus disabled until the user runs the
        // StartWork command.
        if (_startupRoute.Execute() != StartupRoute.Diagnostics)
        {
            StartWork();
            return;
        }
        var report = _runDiagnostics.Execute();
        DiagnosticsLines = report.Lines;
        RecommendedAiMode = report.RecommendedAiMode;
        NavigateToDiagnostics();
    }

    /// <summary>初回診断の後、ライセンス状態に応じた最初の画面へ進む。</summary>
    [RelayCommand]
    private void StartWork()
    {
        _workStarted = true;
        // The notification is raised so that menus bound to IsNavigationEnabled turn on now that
        // work has started.
        OnPropertyChanged(nameof(IsNavigationEnabled));
        // The route is asked again here. The activation screen opens only when the route is
        // Activation and trial use is not allowed; every other case goes to the dashboard.
        if (_startupRoute.Execute() == StartupRoute.Activation && !AllowTrialUsage) NavigateToActivation();
        else NavigateToDashboard();
    }

    // ---------- AI assistant chat and social post ----------

    public ObservableCollection<ChatMessage> ChatMessages { get; } = [];
    [ObservableProperty] public partial string ChatInput { get; set; } = "";
    [ObservableProperty] public partial string? SocialPostDraftText { get; set; }
    [ObservableProperty] public partial string? SocialPostStatus { get; set; }

    [RelayCommand]
    private async Task SendChatAsync()
    {
        var question = ChatInput.Trim();
        // Input that is empty after trimming adds nothing to the chat.
        if (question.Length == 0) return;
        ChatMessages.Add(new ChatMessage(true, question));
        // The question is shown and the input cleared before the await, so the user sees the
        // question while the answer is still pending.
        ChatInput = "";
        // When the AI is locked, the fixed message becomes the answer without calling the use
        // case, and the question stays in the log.
        var answer = IsAiEnabledForUser
            ? await _askAssistant.ExecuteAsync(BuildAssistantSystemPrompt(question), question)
            : AiLockedMessage;
        ChatMessages.Add(new ChatMessage(false, answer));
    }

    [RelayCommand]
    private async Task GenerateSocialPostAsync()
    {
        if (!IsAiEnabledForUser)
        {
            SocialPostStatus = AiLockedMessage;
            return;
        }
        // Both the draft text and its status are replaced by the use case's result, which already
        // reflects any fallback to a template.
        var draft = await _generateSocialPost.ExecuteAsync(BuildSocialPostTopicSummary(), SocialPostHashtagSeeds, SocialPostForbiddenTerms);
        SocialPostDraftText = draft.Text;
        SocialPostStatus = draft.Status;
    }

    // ---------- PDF save folder, design theme and practitioner profile ----------

    protected IAppStateStore AppState { get; }
    protected ISaveLocationPicker SaveLocationPicker { get; }
    [ObservableProperty] public partial string PdfSaveFolder { get; set; }
    [ObservableProperty] public partial string PdfStatusMessage { get; set; } = "";

    /// <summary>保存先が未設定ならドキュメント\製品フォルダー\Exports。</summary>
    public string PdfSaveFolderDisplay => string.IsNullOrWhiteSpace(PdfSaveFolder)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), DocumentsFolderName, "Exports")
        : PdfSaveFolder;

    /// <summary>
    /// PdfSaveFolderDisplay depends on PdfSaveFolder, so its change is raised whenever the folder
    /// changes.
    /// </summary>
    partial void OnPdfSaveFolderChanged(string value) => OnPropertyChanged(nameof(PdfSaveFolderDisplay));

    public bool AskPdfLocationEachTime
    {
        // The value is not cached. Each read goes to the app state store, and the setter writes
        // through before notifying.
        get => AppState.GetAskPdfLocationEachTime();
        set
        {
            AppState.SetAskPdfLocationEachTime(value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The theme list is built once from ReportDesignThemes.All, keeping only each theme's id and
    /// display name for the picker.
    /// </summary>
    public IReadOnlyList<ReportDesignThemeInfo> DesignThemeOptions { get; } =
        ReportDesignThemes.All.Select(t => new ReportDesignThemeInfo(t.Id, t.DisplayName)).ToArray();

    /// <summary>
    /// The selected theme starts as null until a value is assigned.
    /// </summary>
    [ObservableProperty] public partial string? SelectedDesignThemeId { get; set; }

    /// <summary>
    /// The generated setter calls this only when the id actually changes. The shell's
    /// OnDesignThemeChanged then reacts to the new id.
    /// </summary>
    partial void OnSelectedDesignThemeIdChanged(string? value) => OnDesignThemeChanged();

    /// <summary>
    /// The profile store is read on each call, and DefaultProfile is used when it returns null.
    /// BrandName and PractitionerName each trigger their own load, and no change notification is
    /// raised for them.
    /// </summary>
    public PractitionerProfile CurrentProfile() => _profileStore.Load() ?? DefaultProfile;
    public string BrandName => CurrentProfile().Brand;
    public string PractitionerName => CurrentProfile().PractitionerName;
    /// <summary>メール下書きの署名に添える連絡先（設定画面で入力）。</summary>
    [ObservableProperty] public partial string? PractitionerContact { get; set; }

    // ---------- Backup and restore ----------

    /// <summary>バックアップの保存先（ドキュメント\製品フォルダー\Backups）。</summary>
    public string BackupFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), DocumentsFolderName, "Backups");

    [ObservableProperty] public partial string RestoreBackupPath { get; set; } = "";

    /// <summary>設定 →「バックアップ作成」: 顧客データを暗号化して保存先へ書き出す。</summary>
    [RelayCommand]
    private void CreateBackup() => StatusMessage = _createBackup.Execute(BackupFolder).Message;

    /// <summary>指定したバックアップからデータを復元する。この製品のバックアップでないファイルは断る。</summary>
    [RelayCommand]
    private void RestoreBackup()
    {
        // The path is trimmed before use, so spaces around a pasted path do not matter.
        var result = _restoreBackup.Execute(RestoreBackupPath.Trim());
        StatusMessage = result.Message;
        // The shell reloads its lists only after a successful restore. A failed restore leaves
        // only the message in StatusMessage.
        if (result.Succeeded) OnBackupRestored();
    }
}
