/*
 * Drives the live consultation sidebar: SetChart receives a chart, customer id and reading text,
 * fills the summary lines, filters the reading into theme sections and reloads that customer's
 * note history from the note store. A Stopwatch measures the session, and Tick turns its elapsed
 * time into the label shown. The save, edit and delete commands write through the note store, then
 * reload the history so the list always reflects the stored entries, newest first. Switching to a
 * different customer id clears the timer and any unsaved note, and every path except
 * BeginEditSelectedNote does nothing useful unless AppEdition.IsPremium is true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Presentation.Services;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Charting;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Presentation.Navigation;

namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>
/// 鑑定中サイドバー。
/// 鑑定読解をテーマで絞り込み、鑑定メモ・経過タイマーを履歴付きで扱う。
/// 顧客単位の鑑定メモ履歴は <see cref="ICockpitNoteStore"/> へ保存し、
/// 顧客切替時は未保存の鑑定メモと経過タイマーを自動リセットする。
/// </summary>
public sealed partial class LiveCockpitViewModel : ObservableObject
{
    /// <summary>
    /// Each theme label maps to keywords that are matched as ordinal substrings against section
    /// headings, never against bodies. The first entry is both the initial theme and the fallback.
    /// For example, 健康 keeps only headings containing テーマ別の深掘り or 月サイン.
    /// </summary>
    private static readonly (string Label, string[] Keywords)[] ThemeFilters =
    [
        ("総合鑑定", ["総論", "テーマ別の深掘り", "天体の配置", "ハウスの強調", "鑑定にあたって"]),
        ("恋愛", ["テーマ別の深掘り", "月サイン", "ASC"]),
        ("結婚", ["テーマ別の深掘り", "月サイン", "ASC"]),
        ("仕事", ["テーマ別の深掘り", "太陽サイン", "天体の配置"]),
        ("転職", ["テーマ別の深掘り", "太陽サイン", "天体の配置"]),
        ("健康", ["テーマ別の深掘り", "月サイン"]),
        ("金運", ["テーマ別の深掘り", "天体の配置"]),
        ("家庭", ["テーマ別の深掘り", "月サイン", "ハウスの強調"]),
    ];

    private readonly ICockpitNoteStore _noteStore;
    /// <summary>
    /// When no dialog is supplied, DeleteSelectedNote deletes without asking.
    /// </summary>
    private readonly IConfirmationDialog? _confirmationDialog;
    /// <summary>
    /// Holds the session time that is saved with each new note, in whole seconds.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();
    private NatalChart? _chart;
    private string _readingText = "";
    /// <summary>
    /// An empty id means no history is read or written. SetChart compares it ordinally with the
    /// incoming id to detect a customer switch.
    /// </summary>
    private string _customerId = "";

    public LiveCockpitViewModel(ICockpitNoteStore noteStore,
        IConfirmationDialog? confirmationDialog = null)
    {
        _noteStore = noteStore;
        _confirmationDialog = confirmationDialog;
        // Labels keep ThemeFilters order, so ThemeLabels[0] is the first filter.
        ThemeLabels = [.. ThemeFilters.Select(t => t.Label)];
        Sections = [];
        NoteHistory = [];
        // Assigning the backing field skips OnSelectedThemeChanged, so no section refresh runs
        // before a reading exists.
        _selectedTheme = ThemeLabels[0];
    }

    /// <summary>鑑定テーマのフィルタ選択肢（UI バインド用）。</summary>
    public IReadOnlyList<string> ThemeLabels { get; }

    /// <summary>選んだテーマで絞り込んだ鑑定読解の章立て（UI バインド用）。</summary>
    public ObservableCollection<CockpitReadingSection> Sections { get; }

    /// <summary>この顧客の鑑定メモ履歴（UI バインド用）。</summary>
    public ObservableCollection<CockpitNoteListItem> NoteHistory { get; }

    /// <summary>
    /// ローカル日付（テスト注入で差し替え）。
    /// トランジット要約で使う「今日」。
    /// </summary>
    public Func<DateOnly> NowProvider { get; set; } = () => DateOnly.FromDateTime(DateTime.Now);

    [ObservableProperty]
    private bool _hasChart;

    // 顧客共通の要約表示ブロック

    [ObservableProperty]
    private string _customerName = "";

    [ObservableProperty]
    private string _summaryLine = "顧客を選び、鑑定を実行すると要約が表示されます。";

    [ObservableProperty]
    private string _birthLine = "";

    [ObservableProperty]
    private string _pointsLine = "";

    [ObservableProperty]
    private string _transitLine = "";

    [ObservableProperty]
    private string _progressedMoonLine = "";

    [ObservableProperty]
    private string _noteText = "";

    [ObservableProperty]
    private string _noteStatus = "鑑定メモを入力し、「メモを履歴に保存」で保存できます。";

    /// <summary>
    /// Empty means no note is being edited. BeginEditSelectedNote sets it, save, update and delete
    /// clear it, and UpdateSelectedNote requires it.
    /// </summary>
    [ObservableProperty]
    private string _editingEntryId = "";

    [ObservableProperty]
    private string _elapsedLabel = "00:00";

    /// <summary>選択中のメモ（履歴一覧のクリックで受け取り。UI バインド用）。</summary>
    [ObservableProperty]
    private CockpitNoteListItem? _selectedNote;

    /// <summary>
    /// Mirrors the stopwatch state for the UI, because Stopwatch raises no change notifications.
    /// </summary>
    [ObservableProperty]
    private bool _isTimerRunning;

    /// <summary>
    /// 顧客確定時に「チャート・鑑定結果テキスト・顧客 ID」をまとめて流し込む。
    /// 顧客が切り替わった時点で未保存の鑑定メモと経過タイマーはリセットされる
    /// （顧客 ID が空の場合は鑑定メモ履歴の読み書きをしない）。
    /// </summary>
    public void SetChart(NatalChart? chart, string customerId, string? readingText)
    {
        // 顧客が切り替わった時点でタイマーと未保存メモをリセット（事故防止）
        if (!string.Equals(_customerId, customerId, StringComparison.Ordinal))
        {
            // Runs before _customerId is overwritten, so time from the previous client's session
            // is never saved with the next client's note.
            ResetTimer();
            NoteText = "";
            EditingEntryId = "";
            SelectedNote = null;
        }
        // Outside the premium edition nothing from the chart or reading is kept.
        _chart = AppEdition.IsPremium ? chart : null;
        _customerId = customerId;
        _readingText = AppEdition.IsPremium ? readingText ?? "" : "";
        HasChart = chart is not null;
        if (chart is null || !AppEdition.IsPremium)
        {
            SummaryLine = "顧客を選び、鑑定を実行すると要約が表示されます。";
            CustomerName = "";
            BirthLine = "";
            PointsLine = "";
            TransitLine = "";
            ProgressedMoonLine = "";
            Sections.Clear();
        }
        else
        {
            CustomerName = string.IsNullOrWhiteSpace(chart.Input.Name) ? "ご相談者" : chart.Input.Name!;
            // A time is shown only when TimeKnown is set and both hour and minute are present. For
            // example, 9 and 5 give 09:05.
            var birthTime = chart.Input.TimeKnown
                && chart.Input.Hour is int hh && chart.Input.Minute is int mm
                ? $"{hh:00}:{mm:00}"
                : "出生時刻不明";
            BirthLine = $"{chart.Input.Year}年{chart.Input.Month}月{chart.Input.Day}日生まれ・{birthTime}・{chart.RulesetName}";
            var ascLabel = chart.Ascendant is null ? "ASC不明（出生時刻要）" : "ASC " + WesternAstroGlossary.SignJa(chart.Ascendant.Sign);
            PointsLine = $"太陽 {WesternAstroGlossary.SignJa(chart.Sun.Sign)}・月 {WesternAstroGlossary.SignJa(chart.Moon.Sign)}・{ascLabel}";
            SummaryLine = CustomerName + " 様　" + PointsLine;
            // Today is read once per SetChart, so the transit line does not move past midnight
            // until the next call.
            var asOf = NowProvider();
            TransitLine = BuildTransitLine(chart, asOf);
            ProgressedMoonLine = BuildProgressedMoonLine(chart);
            RefreshSections();
        }
        // Runs in both branches, so history still loads for a known customer id even without a
        // chart.
        RefreshNoteHistory();
    }

    /// <summary>
    /// トランジット「成立中／今後」要約。
    /// 今日の時点で成立中のトランジットを優先し、なければ今後最初に始まるもの。
    /// </summary>
    private static string BuildTransitLine(NatalChart chart, DateOnly asOf)
    {
        // A missing forecast or calendar is treated the same as an empty event list.
        var events = chart.Forecast?.Calendar?.Events;
        if (events is null || events.Count == 0)
        {
            return "「鑑定実行」を押すと、トランジット情報が表示されます。";
        }
        // Active means today falls within the enter and leave dates, inclusive. Among several, the
        // one whose exact date is nearest wins, and ties keep calendar order because OrderBy is
        // stable. Example: exact dates two days ago and one day ahead pick the latter.
        var active = events
            .Where(e => e.EnterDate <= asOf && asOf <= e.LeaveDate)
            .OrderBy(e => Math.Abs(e.ExactDate.DayNumber - asOf.DayNumber))
            .FirstOrDefault();
        if (active is not null)
        {
            // An exact date of today is 正確, a later exact date is approaching (接近中), and an
            // earlier one is separating (離反中).
            var timing = active.ExactDate == asOf ? "正確" : (active.ExactDate > asOf ? "接近中" : "離反中");
            return $"成立中　{WesternAstroGlossary.PointJa(active.TransitPoint)} {WesternAstroGlossary.AspectJa(active.Aspect)} {WesternAstroGlossary.PointJa(active.NatalPoint)}（{timing}・{active.Theme}）";
        }
        // Falls back to the earliest event starting after today. Events that have fully passed are
        // ignored, which leads to the no-transit message.
        var upcoming = events
            .Where(e => e.EnterDate > asOf)
            .OrderBy(e => e.EnterDate)
            .FirstOrDefault();
        return upcoming is not null
            ? $"今後　{upcoming.EnterDate:M/d}〜　{WesternAstroGlossary.PointJa(upcoming.TransitPoint)} {WesternAstroGlossary.AspectJa(upcoming.Aspect)} {WesternAstroGlossary.PointJa(upcoming.NatalPoint)}（{upcoming.Theme}）"
            : "対象期間内に成立するトランジットはありません。";
    }

    /// <summary>進行の月の要約。進行の太陽と月の位置から月相も付ける。</summary>
    private static string BuildProgressedMoonLine(NatalChart chart)
    {
        var progression = chart.Progression;
        if (progression is null)
        {
            return "「鑑定実行」を押すと、進行の月の情報が表示されます。";
        }
        // The progressed sun and moon are looked up by their keys. If either is missing, the line
        // is left blank rather than showing a message.
        var progressedSun = progression.ProgressedPoints.FirstOrDefault(p => p.Key == "Sun");
        var progressedMoon = progression.ProgressedPoints.FirstOrDefault(p => p.Key == "Moon");
        if (progressedSun is null || progressedMoon is null)
        {
            return "";
        }
        var phaseInfo = MoonPhaseCalculator.Phase(progressedSun.Longitude, progressedMoon.Longitude);
        return "進行の月　" + WesternAstroGlossary.SignJa(progressedMoon.Sign) + "・" + phaseInfo.Phase;
    }

    [RelayCommand]
    private void SelectTheme(string theme)
    {
        // The generated setter calls OnSelectedThemeChanged only when the value actually differs.
        SelectedTheme = theme;
    }

    [ObservableProperty]
    private string _selectedTheme;

    partial void OnSelectedThemeChanged(string value)
    {
        RefreshSections();
    }

    private void RefreshSections()
    {
        Sections.Clear();
        if (!AppEdition.IsPremium || string.IsNullOrWhiteSpace(_readingText))
        {
            return;
        }
        // An unmatched label yields a default tuple whose Keywords is null, so the ?? falls back
        // to the first filter's keywords.
        var keywords = ThemeFilters.FirstOrDefault(t => t.Label == SelectedTheme).Keywords
            ?? ThemeFilters[0].Keywords;
        foreach (var (heading, body) in FortuneKit.Pdf.PdfReportComponents.SplitReadingTextOrdered(_readingText))
        {
            // Sections with blank bodies are dropped even when their heading matches.
            if (string.IsNullOrWhiteSpace(body))
            {
                continue;
            }
            if (!keywords.Any(k => heading.Contains(k, StringComparison.Ordinal)))
            {
                continue;
            }
            Sections.Add(new CockpitReadingSection(heading, body));
        }
    }

    private void RefreshNoteHistory()
    {
        // Clearing first means a failed load leaves the list empty rather than showing the
        // previous customer's notes.
        NoteHistory.Clear();
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }
        if (string.IsNullOrWhiteSpace(_customerId))
        {
            NoteStatus = "顧客を選ぶと、その方の鑑定メモ履歴を表示します。";
            return;
        }
        try
        {
            // Entries are listed newest first.
            foreach (var entry in _noteStore.Load(_customerId).OrderByDescending(e => e.SavedAt))
            {
                NoteHistory.Add(new CockpitNoteListItem(
                    entry.EntryId,
                    entry.SavedAt,
                    entry.Theme,
                    entry.ElapsedSeconds,
                    entry.Text,
                    $"{entry.SavedAt.ToLocalTime():yyyy/MM/dd HH:mm}（{entry.Theme}・{FormatElapsed(entry.ElapsedSeconds)}）\n{entry.Text}"));
            }
            NoteStatus = NoteHistory.Count == 0
                ? "この方の鑑定メモ履歴はまだありません。"
                : $"この方の鑑定メモ履歴 {NoteHistory.Count} 件。";
        }
        catch
        {
            NoteStatus = "鑑定メモ履歴を読み込めませんでした。";
        }
    }

    [RelayCommand]
    private void StartTimer()
    {
        // Returning early leaves IsTimerRunning and the label untouched on repeated starts.
        if (_stopwatch.IsRunning)
        {
            return;
        }
        _stopwatch.Start();
        IsTimerRunning = true;
        // Shows the current elapsed time at once, without waiting for the UI tick.
        Tick();
    }

    [RelayCommand]
    private void StopTimer()
    {
        _stopwatch.Stop();
        IsTimerRunning = false;
        // After stopping, the accumulated time stays on the label until a reset.
        Tick();
    }

    [RelayCommand]
    private void ResetTimer()
    {
        _stopwatch.Reset();
        IsTimerRunning = false;
        ElapsedLabel = FormatElapsed(0);
    }

    /// <summary>タイマー表示の再計算（UI の tick がここを呼ぶ。テスト容易）。</summary>
    public void Tick()
    {
        // A stopped stopwatch with time on it still refreshes the label. After a reset, nothing is
        // written and the 00:00 set by ResetTimer stays.
        if (_stopwatch.IsRunning || _stopwatch.Elapsed > TimeSpan.Zero)
        {
            // Fractions are truncated: 59.9 seconds shows as 00:59.
            ElapsedLabel = FormatElapsed((int)_stopwatch.Elapsed.TotalSeconds);
        }
    }

    [RelayCommand]
    private void SaveNoteToHistory()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }
        if (string.IsNullOrWhiteSpace(_customerId))
        {
            NoteStatus = "メモを保存する顧客が選択されていません。";
            return;
        }
        if (string.IsNullOrWhiteSpace(NoteText))
        {
            NoteStatus = "保存するメモを入力してください。";
            return;
        }
        try
        {
            // Each entry records the current time, the selected theme, the whole seconds elapsed
            // and the trimmed text, under a fresh id of W- followed by 32 hex digits.
            var entry = new CockpitNoteEntry(
                DateTimeOffset.Now,
                SelectedTheme,
                (int)_stopwatch.Elapsed.TotalSeconds,
                NoteText.Trim(),
                $"W-{Guid.NewGuid():N}");
            _noteStore.Append(_customerId, entry);
            // Clearing and resetting happen only after Append succeeds. On failure the typed note
            // and the running time are kept.
            NoteText = "";
            EditingEntryId = "";
            ResetTimer();
            RefreshNoteHistory();
            // Overwrites the count message that RefreshNoteHistory has just set.
            NoteStatus = $"{CustomerName} 様の鑑定メモを履歴に保存しました（{DateTime.Now:HH:mm}）。";
        }
        catch (Exception ex)
        {
            NoteStatus = "メモの保存に失敗しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private void BeginEditSelectedNote()
    {
        if (SelectedNote is null)
        {
            NoteStatus = "編集するメモを履歴から選択してください。";
            return;
        }
        EditingEntryId = SelectedNote.EntryId;
        // Changing the theme also refreshes the reading sections. The timer is left as it is.
        SelectedTheme = SelectedNote.Theme;
        NoteText = SelectedNote.Text;
        NoteStatus = "選択したメモを編集中です。修正後に「変更を保存」を押してください。";
    }

    [RelayCommand]
    private void UpdateSelectedNote()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }
        if (string.IsNullOrWhiteSpace(_customerId) || string.IsNullOrWhiteSpace(EditingEntryId))
        {
            NoteStatus = "先に履歴から編集するメモを選択してください。";
            return;
        }
        if (string.IsNullOrWhiteSpace(NoteText))
        {
            NoteStatus = "メモ本文を空にはできません。";
            return;
        }
        // The target comes from NoteHistory by EditingEntryId, so changing the selection after
        // starting an edit does not redirect the update. SavedAt and ElapsedSeconds stay as
        // stored, and only the theme and text change.
        var target = NoteHistory.FirstOrDefault(x => x.EntryId == EditingEntryId);
        if (target is null)
        {
            NoteStatus = "更新対象のメモが見つかりません。履歴を再読み込みしてください。";
            return;
        }
        try
        {
            _noteStore.Update(_customerId, new CockpitNoteEntry(
                target.SavedAt,
                SelectedTheme,
                target.ElapsedSeconds,
                NoteText.Trim(),
                target.EntryId));
            NoteText = "";
            EditingEntryId = "";
            RefreshNoteHistory();
            NoteStatus = "鑑定メモの変更を保存しました。";
        }
        catch (Exception ex)
        {
            NoteStatus = "メモの更新に失敗しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private void DeleteSelectedNote()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }
        if (SelectedNote is null)
        {
            NoteStatus = "削除するメモを履歴から選択してください。";
            return;
        }
        // Declining returns silently and leaves NoteStatus as it was.
        if (_confirmationDialog is not null
            && !_confirmationDialog.Confirm("鑑定メモの削除", "選択した鑑定メモを削除します。元に戻せません。"))
        {
            return;
        }
        try
        {
            _noteStore.Delete(_customerId, SelectedNote.EntryId);
            // The edit state is cleared even when it belonged to a different entry than the one
            // deleted.
            NoteText = "";
            EditingEntryId = "";
            RefreshNoteHistory();
            NoteStatus = "選択した鑑定メモを削除しました。";
        }
        catch (Exception ex)
        {
            NoteStatus = "メモの削除に失敗しました: " + ex.Message;
        }
    }

    private static string FormatElapsed(int totalSeconds)
    {
        // Negative input is clamped to zero. Durations under an hour use mm:ss, for example 75
        // seconds gives 01:15, and 5400 seconds gives 1:30:00.
        var t = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return t.Hours > 0 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
    }
}
