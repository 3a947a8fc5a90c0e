/*
 * Reacts to property changes. A screen change is checked against the lock and the screen policy
 * before the title and nav selection update. A customer or rule-set change reloads the intake and
 * redraws the chart. Each intake edit recomputes the chart, and picking a prefecture and then a
 * city fills the coordinates and time zone. A theme detail opened from the life map shows that
 * theme's screen at the chosen year.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Presentation.ViewModels;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Presentation.Models;
using WesternAstroPro.Presentation.Navigation;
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
