/*
 * Builds the diagnostics report from one probe of the environment. The local AI (a small model run
 * on this PC) is recommended only for a 64-bit OS with at least 8 GB of memory, a writable data
 * folder and 2 GB free on its disk (the model file is about 1.1 GB); otherwise the app's offline
 * mode is recommended.
 */
using System.Globalization;

namespace FortuneKit.Diagnostics;

/// <summary>環境の診断行と推奨 AI モードを作る。</summary>
public sealed class DiagnosticsService(IEnvironmentProbe probe) : IDiagnosticsService
{
    public const string LocalAiMode = "ローカルAI（PC内の軽量モデル）";
    public const string OfflineMode = "オフライン（AIなし）";

    private const long GiB = 1L << 30;

    public DiagnosticsReport Run()
    {
        var env = probe.Probe();
        var mode = env.Is64BitOperatingSystem && env.TotalMemoryBytes >= 8 * GiB && env.DataFolderWritable && env.FreeDiskBytes >= 2 * GiB
            ? LocalAiMode
            : OfflineMode;
        string[] lines =
        [
            $"OS: {env.OsDescription}",
            $"64ビットOS: {(env.Is64BitOperatingSystem ? "はい" : "いいえ")}",
            $"CPU: {env.ProcessorCount} コア",
            string.Create(CultureInfo.InvariantCulture, $"メモリ: {(double)env.TotalMemoryBytes / GiB:0.0} GB"),
            $"データフォルダー: {env.DataFolder}（{(env.DataFolderWritable ? "書き込み可" : "書き込み不可")}）",
            string.Create(CultureInfo.InvariantCulture, $"空きディスク: {(double)env.FreeDiskBytes / GiB:0.0} GB"),
            $"推奨AIモード: {mode}",
        ];
        return new DiagnosticsReport(lines, mode);
    }
}
