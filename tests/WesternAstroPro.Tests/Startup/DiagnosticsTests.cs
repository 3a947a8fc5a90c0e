/*
 * First-run diagnostics: the lines for this machine, and the rule that picks the AI mode.
 */
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;

namespace WesternAstroPro.Tests.Startup;

public class DiagnosticsTests
{
    /// <summary>
    /// 1 &lt;&lt; 30 is 1,073,741,824 bytes.
    /// </summary>
    private const long GiB = 1L << 30;

    [Fact]
    public void FirstDiagnosticsDescribeThisMachine()
    {
        using var temp = new TempFolder();
        var useCase = new RunFirstDiagnosticsUseCase(
            new DiagnosticsService(new SystemEnvironmentProbe("WesternAstroPro")),
            new JsonAppStateStore(temp.File("app-state.json")));

        var report = useCase.Execute();

        // The probe was given "WesternAstroPro", so it reports that folder under
        // LocalApplicationData.
        var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WesternAstroPro");
        Assert.Contains($"CPU: {Environment.ProcessorCount} コア", report.Lines);
        // StartsWith leaves out the writable or not-writable ending, which depends on the machine.
        Assert.Contains(report.Lines, l => l.StartsWith($"データフォルダー: {dataFolder}（書き込み"));
        Assert.Contains(report.RecommendedAiMode, new[] { DiagnosticsService.LocalAiMode, DiagnosticsService.OfflineMode });
        Assert.Equal($"推奨AIモード: {report.RecommendedAiMode}", report.Lines[^1]);
    }

    /// <summary>
    /// The first row sits exactly at the thresholds (8 GiB memory, 2 GiB free disk), so both limits
    /// include their bound; each other row fails one need by a single flag or byte.
    /// </summary>
    [Theory]
    [InlineData(true, 8 * GiB, true, 2 * GiB, DiagnosticsService.LocalAiMode)]
    [InlineData(true, 8 * GiB - 1, true, 2 * GiB, DiagnosticsService.OfflineMode)]
    [InlineData(false, 8 * GiB, true, 2 * GiB, DiagnosticsService.OfflineMode)]
    [InlineData(true, 8 * GiB, false, 2 * GiB, DiagnosticsService.OfflineMode)]
    [InlineData(true, 8 * GiB, true, 2 * GiB - 1, DiagnosticsService.OfflineMode)]
    public void LocalAiIsRecommendedOnlyWhenEveryNeedIsMet(bool is64Bit, long memory, bool writable, long freeDisk, string expected)
    {
        // The snapshot holds the OS name, 64-bit flag, 4 cores, memory, data path, free disk and
        // writable flag, in that order.
        var probe = new FixedProbe(new EnvironmentSnapshot("Windows 11", is64Bit, 4, memory, @"C:\data", freeDisk, writable));

        var report = new DiagnosticsService(probe).Run();

        Assert.Equal(expected, report.RecommendedAiMode);
        Assert.Contains(writable ? @"データフォルダー: C:\data（書き込み可）" : @"データフォルダー: C:\data（書き込み不可）", report.Lines);
    }

    /// <summary>
    /// A probe that returns the given snapshot on every call, so Run sees exactly the values the
    /// test row sets.
    /// </summary>
    private sealed class FixedProbe(EnvironmentSnapshot snapshot) : IEnvironmentProbe
    {
        public EnvironmentSnapshot Probe() => snapshot;
    }
}
