/*
 * The shell started as App starts it: after the start-work step, a chart computed from the intake
 * fields reaches LastChart and the presenter's rows, the screen is titled, and the navigation list
 * is the one the licence state (unactivated, so the trial) and AppScreenPolicy give.
 */
using WesternAstroPro.Presentation.Navigation;

namespace WesternAstroPro.Tests.Presentation;

[Collection("PremiumReadingLibrary")]
public sealed class ShellTests
{
    [Fact]
    public void IntakeFieldsComputeTheChartOnTheShellAppStarts()
    {
        using var app = new ShellComposition();
        var shell = app.Shell();

        shell.StartWorkCommand.Execute(null);
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";

        var chart = shell.LastChart;
        Assert.NotNull(chart);
        Assert.Equal(("サンプル 太郎", 1985, 6, 15, 10, 30), (chart.Input.Name, chart.Input.Year, chart.Input.Month, chart.Input.Day, chart.Input.Hour, chart.Input.Minute));
        var presenter = shell.Presenter;
        Assert.NotNull(presenter);
        Assert.Same(chart, presenter.Chart);
        Assert.Equal(chart.Points.Count, presenter.PlanetRows.Count);
        Assert.Equal(12, presenter.HouseRows.Count);
        Assert.NotEmpty(presenter.AspectRows);
        Assert.Contains("双子座", presenter.SunLabel);
        Assert.Contains("男性", presenter.HeaderLine);
        Assert.Equal("鑑定入力・鑑定実行", shell.CurrentScreenTitle);
        Assert.True(shell.IsTrial && !shell.IsActivated && !shell.IsLocked && shell.IsNavigationEnabled);
        Assert.Equal([AppScreen.IntakeExecution, AppScreen.ChartWorkbench, AppScreen.ReadingTextEditor, AppScreen.Settings],
            shell.NavItems.Select(n => n.Screen));
        Assert.All(shell.NavItems, n => Assert.True(AppScreenPolicy.IsAllowed(n.Screen)));
    }
}
