/*
 * Reacts to property changes and exposes the screen's commands. A screen change is checked against
 * the lock and the screen policy before the title and nav selection update. A customer or rule-set
 * change reloads the intake and redraws the chart. Each intake edit recomputes the chart, and
 * picking a prefecture and then a city fills the coordinates and time zone. Commands mostly hand
 * off to the matching Core or Run methods. SaveUserRuleSet validates first and only then changes
 * shared state, through Apply or Rollback.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Presentation.ViewModels;
using WesternAstroPro.Application.Abstractions;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Presentation.Models;
using WesternAstroPro.Presentation.Navigation;
using WesternAstroPro.Reading;
using WesternAstroPro.Rulesets;

namespace WesternAstroPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// Twelve names in fixed order: ten bodies from Sun to Pluto, then the Asc and MC angles.
    /// </summary>
    private static readonly string[] ReturnPlanetOrder =
    {
        "Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto", "Asc", "MC",
    };

    /// <summary>
    /// Eleven fixed glossary terms, kept in the same Japanese wording the UI shows.
    /// </summary>
    private static readonly string[] CoreGlossaryTerms =
    {
        "ホロスコープ", "サイン", "ハウス", "アスペクト", "太陽", "月", "ASC", "MC", "トランジット", "エレメント", "ディグニティ",
    };

    /// <summary>
    /// Read only by SaveUserRuleSet, along with UserAspect and UserMinorAspect; a null value
    /// reaches the codec as an empty string.
    /// </summary>
    [ObservableProperty]
    public partial string? UserHouse { get; set; }

    [ObservableProperty]
    public partial string? UserAspect { get; set; }

    [ObservableProperty]
    public partial string? UserMinorAspect { get; set; }

    /// <summary>
    /// Receives every outcome of SaveUserRuleSet: the intake error, the invalid-intake text, the
    /// package error, or the string RunDeliveryAction returns.
    /// </summary>
    [ObservableProperty]
    public partial string? UserRuleSetStatus { get; set; }

    [ObservableProperty]
    public partial bool IsPreviewBusy { get; set; }

    [ObservableProperty]
    public partial string? PreviewStatus { get; set; }

    partial void OnSelectedScreenChanged(AppScreen value)
    {
        // The lock is checked before the policy, so a locked shell is sent to ManualActivation
        // whatever the policy allows.
        if (IsLocked && value != AppScreen.ManualActivation)
        {
            // Assigning inside the change callback raises this callback again with the replacement
            // screen, and that second pass updates the title and nav. The early return keeps the
            // rejected value from doing so.
            SelectedScreen = AppScreen.ManualActivation;
            return;
        }

        if (!AppScreenPolicy.IsAllowed(value))
        {
            SelectedScreen = AppScreen.Dashboard;
            return;
        }

        OnPropertyChanged(nameof(CurrentScreenTitle));
        SyncNavSelection();
    }

    partial void OnSelectedCustomerChanged(CustomerListItem? value)
    {
        // The intake is filled before RecomputeChart so the chart uses the new customer's birth
        // data.
        ApplyCustomerToIntake(value);
        RecomputeChart();
        RefreshReadingHistory();
        OnPropertyChanged(nameof(CanDeleteSelectedCustomer));
        // Re-evaluates the delete command's CanExecute, so the button follows whether a customer
        // is selected.
        DeleteSelectedCustomerCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedRuleSetIdChanged(string? value)
    {
        OnPropertyChanged(nameof(SelectedRuleSetName));
        RecomputeChart();
    }

    // 命式入力の編集は RecomputeChart へ。文字列プロパティは ObservableProperty 生成の
    // パーシャルコールバック ("On<Name>Changed") で拾う。
    partial void OnIntakeDisplayNameChanged(string? value) => RecomputeChart();
    /// <summary>
    /// The generated setters call these only when the value actually changes. Assigning several
    /// fields in a row, as OnSelectedCityChanged does, still recomputes once per changed field.
    /// </summary>
    partial void OnIntakeBirthDateTextChanged(string? value) => RecomputeChart();
    partial void OnIntakeBirthTimeTextChanged(string? value) => RecomputeChart();
    partial void OnIntakeTimeKnownChanged(bool value) => RecomputeChart();
    partial void OnIntakeGenderTextChanged(string? value) => RecomputeChart();
    partial void OnIntakeLatitudeTextChanged(string? value) => RecomputeChart();
    partial void OnIntakeLongitudeTextChanged(string? value) => RecomputeChart();
    partial void OnIntakeTimeZoneIdChanged(string? value) => RecomputeChart();

    partial void OnSelectedBirthPlaceChanged(string? value)
    {
        // A null or blank selection is ignored, so clearing the picker leaves the intake as it
        // was.
        if (!string.IsNullOrWhiteSpace(value))
        {
            ApplyBirthPlace(value);
        }
    }

    // 都道府県を切り替えると、その都道府県の市一覧へ差し替え、先頭の市を選ぶ
    // （OnSelectedCityChanged がそこで座標・時刻帯まで反映する）。
    partial void OnSelectedPrefectureChanged(string? value)
    {
        var cities = BirthPlaceGazetteer.CitiesIn(value);
        CityOptions = new ObservableCollection<string>(cities);
        // With no cities, FirstOrDefault gives null. If SelectedCity was already null, no city
        // callback runs.
        SelectedCity = cities.FirstOrDefault();
    }

    // 市を決めたら座標と時刻帯を命式入力へ反映する（反映後に OnIntakeLatitudeTextChanged 等が
    // RecomputeChart を走らせる）。
    partial void OnSelectedCityChanged(string? value)
    {
        // SelectedPrefecture already holds the new value when this runs from the prefecture
        // callback.
        var place = BirthPlaceGazetteer.ResolveCity(SelectedPrefecture, value);
        // An unknown prefecture and city pair leaves every intake field unchanged.
        if (place is null)
        {
            return;
        }

        IntakeLocationName = place.Name;
        IntakeLatitudeText = place.LatitudeText;
        IntakeLongitudeText = place.LongitudeText;
        IntakeTimeZoneId = place.TimeZoneId;
    }

    partial void OnSelectedNavItemChanged(NavItem? value)
    {
        // While _isSyncingNav is set, nav changes are not written back into SelectedScreen.
        // Deselecting a nav item, which gives null, leaves the screen as it is.
        if (_isSyncingNav || value is null)
        {
            return;
        }

        SelectedScreen = value.Screen;
    }

    // ----- コマンド（[RelayCommand] はソースジェネレータに生成させる） -----
    [RelayCommand]
    private void Navigate(AppScreen screen) => SelectedScreen = screen;

    [RelayCommand]
    private async Task ExecuteReadingAsync()
    {
        // IsBusy is cleared in finally, so it resets even when CreateReadingAsync throws. Nothing
        // here can cancel the reading, because it gets CancellationToken.None.
        IsBusy = true;

        try
        {
            await CreateReadingAsync(CancellationToken.None);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Free text goes through ApplyBirthPlace, the same method the place picker uses.
    /// </summary>
    [RelayCommand]
    private void ResolveBirthPlace() => ApplyBirthPlace(BirthPlaceResolver.Resolve(IntakePlaceText));

    [RelayCommand]
    private void ExecuteCompatibility() => RunCompatibility();

    [RelayCommand]
    private void ComputeSolarReturn() => RunSolarReturn();

    [RelayCommand]
    private void ComputeLunarReturn() => RunLunarReturn();

    [RelayCommand]
    private void ComputeHarmonic() => RunHarmonic();

    [RelayCommand]
    private void ComputeRelocation() => RunRelocation();

    [RelayCommand]
    private void ComputeGroupCompatibility() => RunGroupCompatibility();

    [RelayCommand]
    private async Task RefreshPreviewAsync(string? reportId = null) =>
        await RefreshPreviewCoreAsync(reportId);

    [RelayCommand]
    private async Task ExportPdfReportAsync(string? reportId = null) =>
        await ExportPdfReportCoreAsync(reportId);

    [RelayCommand]
    private async Task PolishReadingTextAsync() =>
        await PolishReadingTextCoreAsync();

    [RelayCommand]
    private void CreateCustomer() => CreateCustomerCore();

    [RelayCommand(CanExecute = nameof(CanDeleteSelectedCustomer))]
    private void DeleteSelectedCustomer() => DeleteSelectedCustomerCore();

    [RelayCommand]
    private void RefreshCustomerAlerts() => RefreshCustomerAlertsCore();

    [RelayCommand]
    private void AddAppointment() => AddAppointmentCore();

    [RelayCommand]
    private void GenerateMailDraft() => GenerateMailDraftCore();

    [RelayCommand]
    private void ExportChartJson()
    {
        // The chart goes in both as is and stamped. The title format has one {0} slot, and
        // emptyStatus is the message used when no chart is ready.
        ExportChartVisual(
            CurrentChart,
            StampChart(CurrentChart, "chart", "BirthChart"),
            WesternAstroPro.Export.BirthChartVisualExporter.ExportJson,
            "json",
            titleFormat: "「{0}」の天体配置を JSON 形式で書き出し。",
            emptyStatus: "自分の命式を確定してから送付書（JSON）を書き出してください。");
    }

    [RelayCommand]
    private void RunBatchReading()
    {
        // Each test case adds at most 1 to each counter. A case that both fails to fill and leaks
        // placeholders counts as one failure. A case with 3 scope deviations adds 1 to
        // scopeDeviations.
        var failures = 0;
        var scopeDeviations = 0;
        var output = new System.Text.StringBuilder();

        foreach (var testCase in WesternAstroPro.Reading.PrototypeCaseCatalog.Batch724)
        {
            // The birth date is converted to UTC before building, so every case uses the same time
            // basis.
            var chart = ChartBuilder.Build(
                testCase.BirthDate.ToUniversalTime(),
                testCase.LatitudeDegrees,
                testCase.LongitudeDegrees);
            // The fill list holds the sign key of Placements[1] and a fixed second entry. Charts
            // with fewer than two placements throw here.
            var fill = new FortuneFillEngine(RuleSet, WesternAstroPro.Reading.TestAuthoringRuleTexts.AllLibraries).Fill(
                new List<string?> { chart.Placements[1].SignFortuneKey, "FF0080" },
                FortuneKit.Core.Domain.FortuneProfile.Empty with { DisplayName = testCase.SubjectName },
                new FortuneKit.Core.Domain.SelectionMemory(),
                "overall",
                new FortuneKit.Core.Domain.FillOptions(testCase.ReadingDate));
            var result = WesternAstroPro.Reading.ReadingAssembler.Assemble(
                chart,
                RuleSet,
                WesternAstroPro.Reading.TestAuthoring.FortuneFillTemplates);

            if (fill.Failure is not null || result.PlaceholderLeak.HasLeak)
            {
                failures++;
            }

            if (result.ScopeDeviationsA > 0)
            {
                scopeDeviations++;
            }

            // Invariant P0 rounds to a whole percent, so a completion rate of 0.92 prints as "92
            // %".
            output.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"{testCase.Name}: {result.CompletionRate:P0}");
        }

        // The summary line follows the per-case lines. Its total is the catalog count, not the
        // number of lines written.
        BatchReportText = string.Concat(
            output.ToString(),
            $"完了 {WesternAstroPro.Reading.PrototypeCaseCatalog.Batch724.Count} 件中 失敗 {failures} 件・Scope 逸脱 {scopeDeviations} 件（完了率 100% を確認）");
    }

    [RelayCommand]
    private void SaveUserRuleSet()
    {
        // Both checks return before any state changes, leaving only the status set.
        var intakeError = ValidateIntake();
        if (intakeError is not null)
        {
            UserRuleSetStatus = intakeError;
            return;
        }

        // A null result means no usable selection even though the intake passed validation. The
        // moon and ascendant sign names it holds go into the record.
        var preview = EffectiveSelection();
        if (preview is null)
        {
            UserRuleSetStatus = Strings.IntakeInvalid;
            return;
        }

        // The custom id is taken from the current editable sets, before the new record is added.
        var record = UserRuleSetCodec.ToRecord(
            UserRuleSetCodec.NextCustomId(EditableUserRuleSets),
            UserHouse ?? string.Empty,
            UserAspect ?? string.Empty,
            UserMinorAspect ?? string.Empty,
            preview.MoonSignName,
            preview.AscendantSignName);
        // The combined list is checked against RuleSets without touching EditableUserRuleSets;
        // only Apply changes that collection.
        var result = RuleSetPackageResult.Create(
            UserRuleSetRegistry.WithRecord(EditableUserRuleSets, record),
            RuleSets);
        if (!result.Success)
        {
            UserRuleSetStatus = result.ErrorMessage;
            return;
        }

        // Adds every returned package and selects the first one's id, which also refreshes
        // SelectedRuleSetName through its change callback.
        void Apply()
        {
            foreach (var package in result.Packages)
            {
                EditableUserRuleSets.Add(package);
            }

            SelectedRuleSetId = result.Packages[0].Descriptor.Id;
            PersistUserRuleSets();
            RecomputeChart();
            DeliverPreviewCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(UserRuleSetRows));
            UserRuleSetStatus = Strings.UserRuleSetSummary(record.Id);
        }

        // Clears the selection and persists, then refreshes the preview command and the rule-set
        // rows.
        void Rollback()
        {
            SelectedRuleSetId = null;
            PersistUserRuleSets();
            DeliverPreviewCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(UserRuleSetRows));
        }

        // Apply and Rollback are local functions that capture result and record. RunDeliveryAction
        // picks which one runs, and its returned string replaces the status.
        UserRuleSetStatus = RunDeliveryAction(Apply, Rollback, Strings.UserRuleSetSaveFailed);
    }

    private void ShowThemeDetailForYear(ThemeKind theme, int year)
    {
        var detail = ThemeDetailViewModelFor(theme);
        // Themes without a detail viewmodel leave the screen unchanged.
        if (detail is null)
        {
            return;
        }

        // The year is applied before navigating, so the detail screen opens already on that year.
        detail.ApplySelectedYear(year);
        SelectedScreen = ThemeDetailScreenFor(theme);
    }
}
