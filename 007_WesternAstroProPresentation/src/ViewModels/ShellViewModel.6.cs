/*
 * Holds the shell's bindable screen state as fields marked for CommunityToolkit.Mvvm. Its source
 * generator turns each underscore-prefixed field into a public property that raises change
 * notifications when set, such as CityOptions from _cityOptions. Inputs, summary strings and the
 * latest report of each kind sit side by side so views can bind to them directly.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using WesternAstroPro.Application.Services;
using WesternAstroPro.Application.UseCases;
using WesternAstroPro.Core.Calculation;
using WesternAstroPro.Core.Data;
using WesternAstroPro.Core.Pdf;
using FortuneKit.Presentation.ViewModels;
using FortuneKit.Presentation.ValueObjects;

using WesternAstroPro.Presentation.Models;
using WesternAstroPro.Presentation.Navigation;
using WesternAstroPro.Presentation.Services.Import;
using WesternAstroPro.Presentation.Services.Licensing;
using WesternAstroPro.Presentation.Services.Secure;
using WesternAstroPro.Presentation.Services.Session;
using WesternAstroPro.Presentation.Views.Controls;

namespace WesternAstroPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// The null-forgiving initializer only silences the nullable warning; the field stays null
    /// until a collection is assigned, so anything reading CityOptions before then gets null.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _cityOptions = null!;

    [ObservableProperty]
    private string _selectedPrefecture;

    [ObservableProperty]
    private string? _selectedCity;

    /// <summary>
    /// Starts with guidance text rather than null, so the preview area is not blank on first
    /// display.
    /// </summary>
    [ObservableProperty]
    private string? _previewText = "Click Generate to see your reading summary here.";

    [ObservableProperty]
    private string? _readingEditorText = "";

    [ObservableProperty]
    private WesternChartPresenter? _presenter;

    [ObservableProperty]
    private WesternChartPresenter? _compatibilityPresenter;

    [ObservableProperty]
    private NavItem? _selectedNavItem;

    /// <summary>
    /// Appointment date and fee are plain strings that start empty, so they hold whatever is typed,
    /// valid or not, and any reader must parse them.
    /// </summary>
    [ObservableProperty]
    private string _newAppointmentName = "";

    [ObservableProperty]
    private string _newAppointmentDate = "";

    [ObservableProperty]
    private string _newAppointmentFee = "";

    [ObservableProperty]
    private string _newAppointmentTheme = "";

    [ObservableProperty]
    private string _revenueSummaryText = "目前尚未設定今日營收目標。";

    [ObservableProperty]
    private string _groupSummary = "群組模式目前無可用功能。";

    [ObservableProperty]
    private string _readingHistoryStatus = "尚未有解讀歷史。生成或儲存解讀後筆數會顯示在這裡。";

    [ObservableProperty]
    private string _batchCsvPath = "";

    [ObservableProperty]
    private string _batchStatus = "尚未開始批次解讀。";

    [ObservableProperty]
    private string _alertSummary = "尚未建立告警摘要。";

    [ObservableProperty]
    private string? _mailDraftText = "";

    [ObservableProperty]
    private string? _jsonExportStatus = "";

    [ObservableProperty]
    private string _compatibilitySummary = "尚未比較配對。";

    [ObservableProperty]
    private CompatibilityReport? _lastCompatibility;

    /// <summary>
    /// Year, month and harmonic inputs are strings seeded with default numbers; a non-numeric entry
    /// can sit here, so consumers must handle parse failure.
    /// </summary>
    [ObservableProperty]
    private string _solarReturnYearText = "2026";

    [ObservableProperty]
    private SolarReturnReport? _lastSolarReturn;

    [ObservableProperty]
    private string _lunarReturnYearText = "2026";

    [ObservableProperty]
    private string _lunarReturnMonthText = "1";

    /// <summary>
    /// The lunar return, harmonic and relocation results all reuse SolarReturnReport, so the four
    /// last-result slots share one report type.
    /// </summary>
    [ObservableProperty]
    private SolarReturnReport? _lastLunarReturn;

    [ObservableProperty]
    private string _harmonicNumberText = "90";

    [ObservableProperty]
    private SolarReturnReport? _lastHarmonic;

    /// <summary>
    /// Relocation coordinates start empty, so no location is preset until values are entered.
    /// </summary>
    [ObservableProperty]
    private string _relocationLatitudeText = "";

    [ObservableProperty]
    private string _relocationLongitudeText = "";

    [ObservableProperty]
    private string _relocationNameText = "";

    [ObservableProperty]
    private SolarReturnReport? _lastRelocation;

    [ObservableProperty]
    private string _userZodiac = "摩羯座";
}
