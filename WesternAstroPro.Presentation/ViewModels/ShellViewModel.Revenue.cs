/*
 * Runs the shell's relocation, group compatibility, reading preview and PDF export, customer
 * register, birthday alert and appointment revenue commands. Most commands start from the intake
 * form through BuildReadingRequestFromIntake, or from LastChart and PreviewText, then call an
 * application service. They report the outcome through status text properties instead of letting
 * exceptions escape. Preview and export build the same request shape: preview writes to the temp
 * folder and shows page images, while export writes to a chosen folder. Customer creation and
 * deletion keep Customers and GroupMembers in step, and adding an appointment ends by recomputing
 * revenue.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;
using FortuneKit.Licensing;
using FortuneKit.Presentation.ViewModels;
using WesternAstroPro.Presentation.Models;
using WesternAstroPro.Rulesets;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Services;
using WesternAstroPro.Text;
using WesternAstroPro.Application.Readings;

namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>
/// リロケーション図・グループ相性・鑑定文プレビュー・PDF作成・
/// 顧客管理・誕生日アラート・予約と売上集計を持つ部分ビューモデル。
/// </summary>
public partial class ShellViewModel : FortuneShellViewModelBase
{
    // ================================================================= リロケーション図

    /// <summary>
    /// リロケーション図を計算する。出生データはそのままに、作図地だけを入力した緯度・経度へ移す。
    /// 天体の星座は変わらず、ハウスカスプ・アングル（ASC/MC）と天体のハウス配置が変わる。
    /// </summary>
    [RelayCommand]
    private void ComputeRelocation()
    {
        // When the intake is incomplete the builder returns null and puts the reason into
        // error, which is shown unchanged.
        var baseRequest = BuildReadingRequestFromIntake(out var error);
        if (baseRequest is null)
        {
            StatusMessage = error;
            return;
        }

        // Short-circuiting means lon is only parsed once latitude passes. Both ranges are
        // inclusive, so for example a latitude of 91 or an empty field stops here before any chart
        // work.
        if (!double.TryParse(RelocationLatitudeText.Trim(), out var lat) || lat < -90 || lat > 90
            || !double.TryParse(RelocationLongitudeText.Trim(), out var lon) || lon < -180 || lon > 180)
        {
            StatusMessage = "リロケーションの緯度（-90〜90）・経度（-180〜180）を数値で入力してください。";
            return;
        }

        try
        {
            // A blank place name falls back to a default label, which then appears in the header
            // and the status text.
            var name = string.IsNullOrWhiteSpace(RelocationNameText) ? "移動先" : RelocationNameText.Trim();
            // ComputeFullChart でリロケーション図をあわせて取得する。
            var result = _executeReading.ComputeFullChart(
                baseRequest,
                relocation: new RelocationRequest(lat, lon, name));
            // A null relocation stops the command without touching LastRelocation, so the previous
            // result stays on screen.
            var relo = result.Relocation;
            if (relo is null)
            {
                StatusMessage = "リロケーション図を計算できませんでした。";
                return;
            }

            // 参考としてASC/MCが移った星座を確認できるようにしておく。
            var asc = relo.Points.FirstOrDefault(p => p.Key == "Asc");
            // The angles are looked up by the keys "Asc" and "MC". A missing ASC shows a dash,
            // while a missing MC is simply left out of the summary.
            var mc = relo.Points.FirstOrDefault(p => p.Key == "MC");
            var header = $"リロケーション：{relo.LocationName}（緯度 {relo.Latitude:F2} / 経度 {relo.Longitude:F2}）";
            var ascSign = asc is null ? "ASC＝—" : $"ASC＝{WesternAstroGlossary.SignJa(asc.Sign)}";
            var mcSign = mc is null ? "" : $"・MC＝{WesternAstroGlossary.SignJa(mc.Sign)}";
            var summary = $"出生の瞬間はそのまま、作図地だけを変えた図です。天体の星座は不変で、ハウス配置とアングルが変わります（{ascSign}{mcSign}）。";
            // The relocated points reuse the solar return report shape, and an empty aspect list
            // is passed, so the report has planet rows only.
            LastRelocation = BuildReturnReport(header, summary, relo.Points, Array.Empty<Aspect>());

            StatusMessage = $"{relo.LocationName} のリロケーション図を計算しました。";
        }
        catch (Exception ex)
        {
            // Any exception from the chart computation ends here and leaves LastRelocation
            // unchanged.
            StatusMessage = $"リロケーション計算でエラーが発生しました: {ex.Message}";
        }
    }

    // ================================================================= ソーラーリターン・進行法

    private static SolarReturnReport BuildReturnReport(
        string header, string summary, IReadOnlyList<AstroPoint> points, IReadOnlyList<Aspect> aspects)
    {
        // Points are sorted by their index in ReturnPlanetOrder. Keys not in that list get 99, so
        // they come after all listed keys and keep their input order, because OrderBy is stable.
        // Points without a house show a dash.
        var rows = points
            .OrderBy(p => { var i = Array.IndexOf(ReturnPlanetOrder, p.Key); return i < 0 ? 99 : i; })
            .Select(p => new SolarReturnPlanetRow(
                WesternAstroGlossary.PointJa(p.Key),
                WesternAstroGlossary.SignJa(p.Sign),
                p.DegreeText,
                p.House.HasValue ? $"{p.House}室" : "—"))
            .ToList();

        // Each aspect row carries the orb to one decimal and the strength rounded to a whole
        // number. It also carries the major flag and a flag that is true only for trines and
        // sextiles.
        var aspectRows = aspects
            .Select(a => new AspectRow(
                WesternAstroGlossary.PointJa(a.PointA),
                WesternAstroGlossary.AspectJa(a.Type),
                WesternAstroGlossary.PointJa(a.PointB),
                $"{a.Orb:F1}°",
                $"{a.Strength:F0}",
                a.IsMajor,
                a.Type is AspectType.Trine or AspectType.Sextile))
            .ToList();

        return new SolarReturnReport(header, summary, rows, aspectRows);
    }

    // ================================================================= グループ相性

    /// <summary>
    /// チェックしたメンバー同士のペアごとに、Synastry（合成図）の総合スコアを集計する。
    /// </summary>
    [RelayCommand]
    private void ComputeGroupCompatibility()
    {
        // Only checked members take part, in list order, and that order decides which person is A
        // and which is B in each pair.
        var chosen = GroupMembers.Where(m => m.IsSelected).Select(m => m.Customer).ToList();
        if (chosen.Count < 2)
        {
            GroupSummary = "メンバーを2名以上選んでください。";
            return;
        }

        try
        {
            // The rows are cleared before any computation, so an exception partway through leaves
            // only the pairs finished so far.
            GroupPairs.Clear();
            var resultScores = new List<int>();
            // Each unordered pair is computed once, which for n members is n(n-1)/2 chart
            // computations; for example, 4 members give 6 pairs.
            for (var i = 0; i < chosen.Count; i++)
            {
                for (var j = i + 1; j < chosen.Count; j++)
                {
                    var reqA = PartnerToRequest(chosen[i]);
                    var reqB = PartnerToRequest(chosen[j]);
                    // Synastryは2図のみ。ComputeFullChartで同時取得する。
                    var result = _executeReading.ComputeFullChart(reqA, partnerB: reqB.ToBirthData());

                    // A result without synastry is scored as a neutral 50, and that score still
                    // counts toward the average.
                    var score = result.Synastry?.Summary.OverallScore ?? 50;
                    resultScores.Add(score);
                    GroupPairs.Add(new GroupPairRow(chosen[i].DisplayName, chosen[j].DisplayName, score, GradeOf(score)));
                }
            }

            // Math.Round defaults to rounding halves to even, so scores of 70 and 55 average 62.5
            // and are shown as 62.
            var avg = resultScores.Count == 0 ? 0 : (int)Math.Round(resultScores.Average());
            GroupSummary = $"{chosen.Count} 名・{GroupPairs.Count} 組の相性を計算しました（平均スコア {avg}）。";
            StatusMessage = $"{chosen.Count} 名のグループ相性を計算しました。";
        }
        catch (Exception ex)
        {
            // On failure only the group summary shows the error, and StatusMessage keeps its
            // earlier text.
            GroupSummary = $"計算でエラーが発生しました: {ex.Message}";
        }
    }

    /// <summary>
    /// The arms are checked from the top and each lower bound is inclusive, so 65 is 良い and 64 is
    /// 普通. Anything below 35 falls through to 要配慮.
    /// </summary>
    private static string GradeOf(int score) => score switch
    {
        >= 80 => "非常に良い",
        >= 65 => "良い",
        >= 50 => "普通",
        >= 35 => "やや注意",
        _ => "要配慮",
    };

    // ================================================================= 鑑定文プレビュー
    //
    // プレビュー/PDFの内容を選んで1つの鑑定文を生成する。

    /// <summary>鑑定文のプレビューページ（画像）。出力と同じ実ページレイアウト。</summary>
    public ObservableCollection<byte[]> PreviewPages { get; } = new();

    [RelayCommand]
    private async Task RefreshPreviewAsync(string? kind = null)
    {
        // A second refresh while rendering is ignored, not queued.
        if (IsPreviewBusy) return;
        // A null or blank kind reuses the last kind, which lets a theme change re-render the same
        // preview.
        _previewKind = string.IsNullOrWhiteSpace(kind) ? _previewKind : kind;
        var request = BuildPreviewRequest(_previewKind);
        if (request is null)
        {
            PreviewStatus = "プレビューは鑑定実行後に表示できます。";
            return;
        }

        IsPreviewBusy = true;
        PreviewStatus = "プレビューを生成中…";
        try
        {
            // Rendering runs on the thread pool, and the page list is replaced only after it
            // completes, so a failed render leaves the previous pages visible.
            var pages = await Task.Run(() => _previewer.RenderPagesAsync(request));
            PreviewPages.Clear();
            foreach (var page in pages)
                PreviewPages.Add(page);

            // The theme label is found by SelectedDesignThemeId and falls back to 既定 when no
            // option matches.
            var themeName = PdfDesignThemeOptions.FirstOrDefault(t => t.Id == SelectedDesignThemeId)?.DisplayName ?? "既定";
            PreviewStatus = $"全{pages.Count}ページ ／ デザイン: {themeName}（出力と同じ実ページ）";
        }
        catch (Exception ex)
        {
            PreviewStatus = $"プレビュー生成でエラー: {ex.Message}";
        }
        finally
        {
            // This is reset in finally so that a failed render does not block later previews.
            IsPreviewBusy = false;
        }
    }

    // デザイン設定が変わったら、表示中のプレビューを再生成する。
    protected override void OnDesignThemeChanged()
    {
        // The re-render happens only when a preview is showing or being made. While busy, the
        // refresh returns at once because of its guard, so the new theme appears only on the next
        // refresh.
        if (PreviewPages.Count > 0 || IsPreviewBusy)
            _ = RefreshPreviewAsync(_previewKind);
    }

    /// <summary>
    /// Preview and export share this map. Annual, naming and detail all use the annual layout;
    /// company, business, lifetime, lifelong and the two Japanese names use the lifetime layout; and
    /// anything else, including null, gives the standard layout.
    /// </summary>
    private static ReportExportKind MapPreviewKind(string? kind) => (kind ?? "").ToLowerInvariant() switch
    {
        "summary" => ReportExportKind.SummaryOnly,
        "annual" or "naming" or "detail" => ReportExportKind.AnnualFortune,
        "compatibility" => ReportExportKind.Compatibility,
        "company" or "business" or "lifetime" or "lifelong" or "一生" or "一生鑑定書" => ReportExportKind.Lifetime,
        _ => ReportExportKind.Standard,
    };

    /// <summary>
    /// Returns null when there is nothing to preview, and the caller turns that into a hint
    /// message.
    /// </summary>
    private ReportExportRequest? BuildPreviewRequest(string kind)
    {
        var mapped = MapPreviewKind(kind);

        // Compatibility previews do not need LastChart; they use the stored compatibility content
        // and carry no chart image.
        if (mapped == ReportExportKind.Compatibility)
        {
            var compat = BuildCompatibilityExportContent();
            if (compat is null)
                return null;
            return new ReportExportRequest(
                compat.Value.CustomerLabel, "相性鑑定", SelectedRuleSetName,
                compat.Value.ReadingText, compat.Value.Lines,
                Path.GetTempPath(), ReportExportKind.Compatibility, CurrentProfile(),
                null, IsTrial, DesignThemeId: SelectedDesignThemeId);
        }

        // Every other kind needs a computed chart and non-blank preview text.
        if (LastChart is null || string.IsNullOrWhiteSpace(PreviewText))
            return null;

        // A lifetime preview carries the lifetime lines too, as its export does.
        var lines = mapped == ReportExportKind.Lifetime && BuildReadingRequestFromIntake(out _) is { } lifetimeRequest
            ? BuildReportLines(LastChart).Concat(BuildLifetimeReportLines(LastChart, lifetimeRequest, _executeReading)).ToList()
            : BuildReportLines(LastChart);
        // 鑑定実行後は編集済みの手元メモ（ReadingEditorText）をプレビューの本文に使う（ロスレス）。
        var body = ReadingEditorText ?? PreviewText ?? "";
        // The output goes to the temp path, and a chart SVG is included only when a Presenter
        // exists.
        return new ReportExportRequest(
            LastChart.Input.Name,
            IntakeThemeText,
            SelectedRuleSetName,
            body,
            lines,
            Path.GetTempPath(),
            mapped,
            CurrentProfile(),
            Presenter is null ? null : ChartSvgBuilder.Build(Presenter),
            IsTrial,
            DesignThemeId: SelectedDesignThemeId);
    }

    /// <summary>deliverable に応じて1つの鑑定PDFを作る。</summary>
    [RelayCommand]
    private async Task ExportPdfReportAsync(string? kind = null)
    {
        // The same kind names as the preview give the same report.
        var deliverable = MapPreviewKind(kind);

        (string Name, string Body, IReadOnlyList<ReadingLineDto> Lines)? compat = null;
        // Compatibility needs stored compatibility content, and every other kind needs LastChart
        // and non-blank PreviewText.
        if (deliverable == ReportExportKind.Compatibility)
        {
            compat = BuildCompatibilityExportContent();
            if (compat is null)
            {
                PdfStatusMessage = "相性鑑定書は「相性鑑定」画面で相性を計算してから作成できます。";
                return;
            }
        }
        else if (LastChart is null || string.IsNullOrWhiteSpace(PreviewText))
        {
            PdfStatusMessage = "PDFは鑑定実行後に作成できます。";
            return;
        }

        // 一生鑑定書の追加ページには、入力内容から組み立てた鑑定リクエストが必要。
        ReadingRequest? lifetimeRequest = null;
        // The lifetime request is built and checked before the folder picker opens, so the user is
        // never asked for a folder for a report that cannot be built.
        if (deliverable == ReportExportKind.Lifetime)
        {
            lifetimeRequest = BuildReadingRequestFromIntake(out var lifetimeError);
            if (lifetimeRequest is null)
            {
                PdfStatusMessage = $"一生鑑定書の作成には、鑑定実行タブの入力内容が必要です。{lifetimeError}";
                return;
            }
        }

        // ユーザーが選んだ保存先をそのPDF単位で尊重（以降の出力でリセットしない）。
        var folder = PdfSaveFolderDisplay;
        // When asking each time, the current folder is the picker's starting point, and cancelling
        // ends the export.
        if (AskPdfLocationEachTime)
        {
            var picked = SaveLocationPicker.PickFolder("PDF鑑定書の保存先を選択", folder);
            if (picked is null)
            {
                PdfStatusMessage = "PDF作成をキャンセルしました（保存先が選択されていません）。";
                return;
            }
            folder = picked;
        }
        // The folder is stored in the view model and in app state before the export runs, so it is
        // kept even if the export fails.
        PdfSaveFolder = folder;
        AppState.SetLastPdfFolder(folder);

        try
        {
            // The pattern c binds the non-null compatibility tuple. On the other branch, LastChart
            // and lifetimeRequest are non-null because the earlier checks returned when they were
            // missing.
            var request = compat is { } c
                ? new ReportExportRequest(
                    c.Name, "相性鑑定",
                    SelectedRuleSetName, c.Body, c.Lines,
                    folder, ReportExportKind.Compatibility, CurrentProfile(),
                    null, IsTrial, DesignThemeId: SelectedDesignThemeId)
                : new ReportExportRequest(
                    LastChart!.Input.Name,
                    IntakeThemeText,
                    SelectedRuleSetName,
                    // 編集後の手元メモをPDFにも反映（ロスレス）
                    ReadingEditorText ?? PreviewText ?? "",
                    deliverable == ReportExportKind.Lifetime
                        // 一生鑑定書: 通常の行＋一生鑑定書の追加行
                        ? BuildReportLines(LastChart).Concat(BuildLifetimeReportLines(LastChart, lifetimeRequest!, _executeReading)).ToList()
                        : BuildReportLines(LastChart),
                    folder,
                    deliverable,
                    CurrentProfile(),
                    Presenter is null ? null : ChartSvgBuilder.Build(Presenter),
                    IsTrial,
                    DesignThemeId: SelectedDesignThemeId);
            // The message and the output path are shown on two lines.
            var result = await _exportPdf.ExecuteAsync(request);
            PdfStatusMessage = $"{result.Message}\n{result.OutputPath}";
            StatusMessage = result.Message;
        }
        catch (Exception ex)
        {
            PdfStatusMessage = $"PDF作成でエラーが発生しました: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task PolishReadingTextAsync()
    {
        // The editor text is polished when present, otherwise the preview text. The result
        // replaces the editor text, and the service's mode string becomes the status.
        var source = ReadingEditorText ?? PreviewText;
        if (string.IsNullOrWhiteSpace(source))
        {
            StatusMessage = "仕上げ対象の鑑定文がありません。";
            return;
        }

        var result = await _polishText.ExecuteAsync(source);
        ReadingEditorText = result.Text;
        StatusMessage = result.Mode;
    }

    // ================================================================= 顧客管理

    [RelayCommand]
    private void CreateCustomer()
    {
        // The customer comes from the intake form, so the form must be valid before anyone can be
        // registered.
        var request = BuildReadingRequestFromIntake(out var error);
        if (request is null)
        {
            StatusMessage = error;
            return;
        }

        // 体験版は顧客登録を5件までに制限する。
        if (IsTrial && Customers.Count >= 5)
        {
            // The limit counts entries in the in-memory list, including entries that failed to
            // save to the database.
            StatusMessage = $"体験版では顧客登録は{5}件までです。ライセンス認証で無制限になります（設定→ライセンス）。";
            return;
        }

        var gender = request.Gender;
        // These constructions run outside the try block, so they rely on the intake builder giving
        // a valid date and hour. A time is kept only when it is known and has an hour, and missing
        // minutes become 0.
        var date = new DateOnly(request.Year, request.Month, request.Day);
        TimeOnly? time = request.TimeKnown && request.Hour is int hour
            ? new TimeOnly(hour, request.Minute ?? 0)
            : null;
        // The list item starts with an ID made from the time of day down to milliseconds, which is
        // replaced by the stored ID when saving succeeds.
        var customer = new CustomerListItem(
            $"C-{DateTime.Now:HHmmssfff}",
            request.DisplayName,
            "",
            date,
            time,
            GenderLabel(gender),
            "未実行");

        // DBにも保存する。接続や保存に失敗しても
        // 一覧追加は行い、メッセージでDB保存のみ失敗した旨を通知する。
        var persisted = false;
        try
        {
            // The async service is blocked on synchronously on the calling thread.
            var detail = _createCustomer.ExecuteAsync(new CreateCustomerRequest(
                request.DisplayName,
                "",
                date,
                time,
                gender,
                "",
                "")).GetAwaiter().GetResult();
            // The with expression keeps every list field and swaps in only the database ID.
            customer = customer with { CustomerId = detail.CustomerId };
            persisted = true;
        }
        catch (Exception ex)
        {
            StatusMessage = $"DB保存に失敗したため一覧のみへ追加しました: {ex.Message}";
        }

        // The item is put at the top of both lists and selected whether or not saving succeeded.
        // The success message is set only after a save, so a save error message is not
        // overwritten.
        Customers.Insert(0, customer);
        GroupMembers.Insert(0, new SelectableMember(customer));
        SelectedCustomer = customer;
        RefreshCustomerAlerts();
        if (persisted)
            StatusMessage = $"顧客「{request.DisplayName}」を登録しました。";
    }

    public bool CanDeleteSelectedCustomer => SelectedCustomer is not null;

    [RelayCommand(CanExecute = nameof(CanDeleteSelectedCustomer))]
    private void DeleteSelectedCustomer()
    {
        var target = SelectedCustomer;
        if (target is null) return;

        // A declined confirmation returns without any changes.
        if (!_confirmationDialog.Confirm(
                "顧客の削除",
                $"顧客「{target.DisplayName}」を削除します。\n"
                + "この顧客の鑑定履歴もすべて削除され、元に戻せません。\n\n"
                + "削除してよろしいですか？"))
            return;

        try
        {
            // The store is deleted first; if that throws, both lists keep the customer.
            _deleteCustomer.ExecuteAsync(target.CustomerId).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            StatusMessage = $"顧客の削除に失敗しました: {ex.Message}";
            return;
        }

        // The group entry is matched by CustomerId because GroupMembers wraps each customer in its
        // own item.
        var memberEntry = GroupMembers.FirstOrDefault(m => m.Customer.CustomerId == target.CustomerId);
        if (memberEntry is not null)
            GroupMembers.Remove(memberEntry);
        Customers.Remove(target);

        // Selection moves to the first remaining customer, or to null when none remain, and the
        // alerts are rebuilt without the removed birthday.
        SelectedCustomer = Customers.FirstOrDefault();
        RefreshCustomerAlerts();
        StatusMessage = $"顧客「{target.DisplayName}」を削除しました。";
    }

    /// <summary>
    /// Replaces the first record with a matching ID by a copy whose LastReading is the theme, or
    /// 未実行 when the theme is blank, and selects that copy. Setting the index rather than mutating
    /// the record lets the collection report a replacement.
    /// </summary>
    private void UpdateLastReadingInList(string customerId, string theme)
    {
        var display = string.IsNullOrWhiteSpace(theme) ? "未実行" : theme;
        for (var i = 0; i < Customers.Count; i++)
        {
            if (Customers[i].CustomerId != customerId) continue;
            var updated = Customers[i] with { LastReading = display };
            Customers[i] = updated;
            SelectedCustomer = updated;
            break;
        }
    }

    /// <summary>顧客別の鑑定履歴を読み込む。読み込めない場合はDB未接続として表示する。</summary>
    private void RefreshReadingHistory()
    {
        // The list is cleared first, so a missing selection or a failed load never shows another
        // customer's rows.
        ReadingHistory.Clear();
        if (SelectedCustomer is null)
        {
            ReadingHistoryStatus = "顧客を選ぶと、その方の鑑定履歴を表示します。";
            return;
        }

        try
        {
            // At most 50 sessions are requested.
            var sessions = _listReadingSessions
                .ExecuteAsync(SelectedCustomer.CustomerId, 50)
                .GetAwaiter().GetResult();
            foreach (var s in sessions)
            {
                // Times are shown in local time, and the raw rule set ID is shown when no loaded
                // rule set matches.
                ReadingHistory.Add(new ReadingHistoryRow(
                    s.CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm"),
                    s.Theme,
                    RuleSets.FirstOrDefault(r => r.RuleSetId == s.RuleSetId)?.DisplayName ?? s.RuleSetId));
            }

            ReadingHistoryStatus = sessions.Count == 0
                ? $"{SelectedCustomer.DisplayName} 様の鑑定履歴はまだありません。"
                : $"{SelectedCustomer.DisplayName} 様の鑑定履歴 {sessions.Count} 件";
        }
        catch
        {
            // Every failure is reported as no database connection, whatever its actual cause.
            ReadingHistoryStatus = "鑑定履歴を読み込めませんでした（DB未接続）。";
        }
    }

    // ================================================================= 顧客アラート

    [RelayCommand]
    private void RefreshCustomerAlerts()
    {
        BirthdayAlerts.Clear();
        // For each customer the next birthday is taken in this year, and if that day has already
        // passed, in the next year.
        var today = DateOnly.FromDateTime(DateTime.Today);

        foreach (var c in Customers)
        {
            // The day is clamped to the month length, so a 29 February birthday becomes 28
            // February in a non-leap year.
            var next = new DateOnly(today.Year, c.BirthDate.Month, Math.Min(c.BirthDate.Day, DateTime.DaysInMonth(today.Year, c.BirthDate.Month)));
            if (next < today)
                next = new DateOnly(today.Year + 1, c.BirthDate.Month, Math.Min(c.BirthDate.Day, DateTime.DaysInMonth(today.Year + 1, c.BirthDate.Month)));

            // Today counts as 0 days left. A birthday 30 days away is listed and one 31 days away
            // is not.
            var daysLeft = next.DayNumber - today.DayNumber;
            if (daysLeft > 30)
                continue;

            // The age is the one reached on that birthday, not the current age, because it
            // subtracts the birth year from the next birthday's year.
            var age = next.Year - c.BirthDate.Year;
            BirthdayAlerts.Add(new CustomerAlert(
                c.DisplayName,
                next.ToString("M/d") + $"（あと{daysLeft}日）",
                $"{age}歳の誕生日"));
        }

        AlertSummary = $"今後30日の誕生日 {BirthdayAlerts.Count} 件";
    }


    [RelayCommand]
    private void AddAppointment()
    {
        // Parsing follows the current culture, so other forms that the culture accepts also pass,
        // not only the format named in the message.
        if (!DateTime.TryParse(NewAppointmentDate, out var when))
        {
            StatusMessage = "予約日時は yyyy/MM/dd HH:mm 形式で入力してください。";
            return;
        }

        // A missing or non-numeric fee becomes 0, since TryParse sets the out value to 0 when it
        // fails.
        int.TryParse(NewAppointmentFee, out var fee);
        // The name falls back to the selected customer's name, then to a default label.
        var name = !string.IsNullOrWhiteSpace(NewAppointmentName)
            ? NewAppointmentName.Trim()
            : SelectedCustomer?.DisplayName ?? "新規予約";

        try
        {
            // A parsed time without a zone has an unspecified kind, which DateTimeOffset treats as
            // local time.
            var detail = _createAppointment.ExecuteAsync(new CreateAppointmentRequest(
                name,
                new DateTimeOffset(when),
                fee,
                NewAppointmentTheme.Trim(),
                "予約",
                "")).GetAwaiter().GetResult();

            // Only the name field is cleared afterwards, so the date, fee and theme stay filled
            // for the next booking.
            Appointments.Insert(0, detail);
            RefreshRevenue();
            NewAppointmentName = "";
            StatusMessage = $"予約「{name}（{when:yyyy/MM/dd HH:mm}）」を登録しました。";
        }
        catch (Exception ex)
        {
            StatusMessage = $"予約の登録に失敗しました: {ex.Message}";
        }
    }

    /// <summary>
    /// Initialization runs before the appointments are listed, and up to 50 appointments replace
    /// the current list.
    /// </summary>
    private void LoadPractice()
    {
        try
        {
            _initializePractice.ExecuteAsync().GetAwaiter().GetResult();

            Appointments.Clear();
            foreach (var item in _listAppointments.ExecuteAsync(50).GetAwaiter().GetResult())
                Appointments.Add(item);

            RefreshRevenue();
        }
        catch
        {
            // DB初期化に失敗しても、鑑定画面は使えるようにする。
        }
    }

    private void RefreshRevenue()
    {
        try
        {
            var summary = _getRevenue.ExecuteAsync().GetAwaiter().GetResult();
            // N0 adds thousands separators and drops decimals, so 12345 shows as 12,345.
            RevenueSummaryText = $"今月 {summary.MonthCount} 件 / 今月売上 {summary.MonthRevenue:N0} 円　｜　通算 {summary.TotalCount} 件 / {summary.TotalRevenue:N0} 円　｜　今後の予約 {summary.UpcomingCount} 件";

            // If the summary call throws, this list keeps its old rows, because it is cleared only
            // after that call succeeds.
            MonthlyRevenue.Clear();
            foreach (var m in _getMonthlyRevenue.ExecuteAsync(12).GetAwaiter().GetResult())
                MonthlyRevenue.Add(m);
        }
        catch
        {
            RevenueSummaryText = "売上集計は利用できません（DB未接続）。";
        }
    }
}
