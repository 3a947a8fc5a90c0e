/*
 * The local-AI jobs when no AI answers: the AI switched off, the model missing, or the server
 * program failing to start. Each goes through the services as App.xaml.cs joins them.
 */
using FortuneKit.Application.Operations;
using FortuneKit.LocalAi;

namespace WesternAstroPro.Tests.LocalAi;

/// <summary>
/// Runs the polish, assistant and social-post jobs through LlamaServerHost when no AI can answer.
/// Each test builds its own LocalAiSetup, so the host reads only that test's environment variables.
/// When the model cannot be used, polishing falls back to OfflineTextPolisher with the trailer, the
/// assistant returns the guidance text it was given, and the social post comes from the offline
/// composer.
/// </summary>
public class LocalAiOfflineTests
{
    private const string Sample = "【太陽のサイン】  \r\n太陽が双子座にあり、知的好奇心が持ち味です。\u3000\r\n\r\n\r\n\r\n【月のサイン】\n月は蟹座です。\n\n";

    /// <summary>
    /// Both polish tests use this same wiring, so the only difference between them is the
    /// environment the host reads.
    /// </summary>
    private static PolishReadingTextUseCase Polish(LlamaServerHost host) =>
        new(new LlamaServerTextPolisher(host, "prompt", new OfflineTextPolisher(LocalAiSetup.Trailer)));

    [Fact]
    public async Task Polish_with_the_ai_disabled_tidies_layout_keeps_headings_and_appends_the_trailer()
    {
        using var ai = new LocalAiSetup(model: true, server: LocalAiSetup.StandInPath, disabled: true);
        using var host = new LlamaServerHost(ai.Options);

        var result = await Polish(host).ExecuteAsync(Sample);

        Assert.False(result.UsedLocalModel);
        // The expected text shows the tidying. Trailing spaces and the ideographic space are
        // dropped, CRLF becomes LF, and the run of blank lines between the sections shrinks to one
        // blank line. The closing blank line stays in front of the trailer.
        Assert.Equal("【太陽のサイン】\n太陽が双子座にあり、知的好奇心が持ち味です。\n\n【月のサイン】\n月は蟹座です。\n\n" + LocalAiSetup.Trailer, result.Text);
    }

    [Fact]
    public async Task Polish_falls_back_offline_when_the_server_program_cannot_start()
    {
        using var ai = new LocalAiSetup(model: true, server: null);
        // The server variable is pointed at the model file, which is not a program. The host still
        // reports itself available (asserted below), yet starting the server fails. Disposing the
        // setup clears this variable afterwards.
        Environment.SetEnvironmentVariable(ai.Options.ServerPathEnvVar, ai.ModelPath); // a file that is no program
        using var host = new LlamaServerHost(ai.Options);

        var result = await Polish(host).ExecuteAsync("【見出し】\n本文です。");

        Assert.True(host.IsAvailable());
        Assert.False(result.UsedLocalModel);
        Assert.EndsWith(LocalAiSetup.Trailer, result.Text);
        Assert.StartsWith("ローカルAIでエラー", result.Notes[0]);
    }

    [Fact]
    public async Task Assistant_without_a_model_answers_with_the_fixed_guidance()
    {
        using var ai = new LocalAiSetup(model: false, server: LocalAiSetup.StandInPath);
        using var host = new LlamaServerHost(ai.Options);

        var answer = await new AskAiAssistantUseCase(new LocalAiChatService(host, LocalAiSetup.Guidance))
            .ExecuteAsync("system", "太陽星座と月星座の違いは何ですか？");

        Assert.Null(host.ModelPath);
        Assert.Equal(LocalAiSetup.Guidance, answer);
    }

    [Fact]
    public async Task Social_post_without_ai_leaves_out_the_clients_name()
    {
        using var ai = new LocalAiSetup(model: false, server: null);
        using var host = new LlamaServerHost(ai.Options);
        var useCase = new GenerateSocialPostUseCase(new LlamaServerSocialPostGenerator(host, new OfflineSocialPostComposer()));

        var draft = await useCase.ExecuteAsync("占術: 西洋占星術／鑑定テーマ: サンプル　花子さんの恋愛／太陽: 水瓶座",
            ["西洋占星術", "ホロスコープ", "占い"], ["サンプル 花子"]);

        Assert.DoesNotContain("花子", draft.Text);
        Assert.DoesNotContain("サンプル", draft.Text);
        Assert.Contains("・鑑定テーマ: 〇〇　〇〇さんの恋愛\n・太陽: 水瓶座\n", draft.Text);
        Assert.EndsWith("\n\n#西洋占星術 #ホロスコープ #占い", draft.Text);
    }
}
