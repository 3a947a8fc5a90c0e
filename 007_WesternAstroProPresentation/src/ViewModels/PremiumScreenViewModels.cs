/*
 * View models of three premium screens as the shell hands them the current reading: the library
 * viewer and the mail reading pack receive the chart (the mail pack also the reading request and
 * the customer id) through SetChart, as the presentation mode does; the report studio is created
 * with the shell. Outside the premium edition nothing of the chart is kept.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Presentation.Navigation;

namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>解説文庫（プロプレミアム限定）。</summary>
public sealed partial class LibraryViewerViewModel : ObservableObject
{
    [ObservableProperty] public partial bool HasChart { get; private set; }
    [ObservableProperty] public partial string CustomerName { get; private set; } = "";

    public void SetChart(NatalChart? chart)
    {
        HasChart = AppEdition.IsPremium && chart is not null;
        CustomerName = HasChart ? chart!.Input.Name ?? "" : "";
    }
}

/// <summary>メール鑑定パック（プロプレミアム限定）。</summary>
public sealed partial class MailReadingPackViewModel : ObservableObject
{
    [ObservableProperty] public partial bool HasChart { get; private set; }
    [ObservableProperty] public partial string CustomerName { get; private set; } = "";

    public void SetChart(NatalChart? chart, ReadingRequest? request, string customerId)
    {
        HasChart = AppEdition.IsPremium && chart is not null && request is not null;
        CustomerName = HasChart ? request!.DisplayName : "";
    }
}

/// <summary>鑑定書スタジオ（プロプレミアム限定）。</summary>
public sealed partial class ReportStudioViewModel : ObservableObject
{
}
