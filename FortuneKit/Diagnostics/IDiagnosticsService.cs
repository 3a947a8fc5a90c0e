/*
 * Turns the environment facts into the lines of the first-run diagnostics screen and the AI mode
 * recommended for this PC.
 */
namespace FortuneKit.Diagnostics;

/// <summary>実行環境を診断する。</summary>
public interface IDiagnosticsService
{
    DiagnosticsReport Run();
}

/// <summary>診断結果：画面に出す行と推奨 AI モード。</summary>
public sealed record DiagnosticsReport(IReadOnlyList<string> Lines, string RecommendedAiMode);
