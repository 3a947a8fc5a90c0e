/*
 * The local-AI jobs through the llama-server stand-in, which answers with the last user text
 * unchanged. The tests of one class run one after another, so the server processes counted here
 * are this test's own.
 */
using FortuneKit.Application.Operations;
using FortuneKit.LocalAi;

namespace WesternAstroPro.Tests.LocalAi;

public class LocalAiStandInTests
{
    [Fact]
    public async Task Polish_through_the_server_uses_the_local_model_and_the_host_stops_the_server()
    {
        using var ai = new LocalAiSetup(model: true, server: LocalAiSetup.StandInPath);
        // These are the llama-server process IDs from before the host exists, so the set
        // difference taken after the job isolates the process this host started.
        var before = LocalAiSetup.ServerProcessIds();
        var host = new LlamaServerHost(ai.Options);
        var useCase = new PolishReadingTextUseCase(
            new LlamaServerTextPolisher(host, "prompt", new OfflineTextPolisher(LocalAiSetup.Trailer)));

        var result = await useCase.ExecuteAsync("【太陽のサイン】\n太陽が双子座にあります。");
        var started = LocalAiSetup.ServerProcessIds().Except(before).ToList();
        // The host is disposed by hand, not with using, so the process list can be read again
        // after the host has stopped its server.
        host.Dispose();

        Assert.True(result.UsedLocalModel);
        Assert.Equal("【太陽のサイン】\n太陽が双子座にあります。", result.Text);
        var pid = Assert.Single(started);
        Assert.DoesNotContain(pid, LocalAiSetup.ServerProcessIds());
    }

    [Fact]
    public async Task Assistant_through_the_server_returns_the_models_answer()
    {
        using var ai = new LocalAiSetup(model: true, server: LocalAiSetup.StandInPath);
        using var host = new LlamaServerHost(ai.Options);

        var answer = await new AskAiAssistantUseCase(new LocalAiChatService(host, LocalAiSetup.Guidance))
            .ExecuteAsync("system", " ハウスとは何ですか？ ");

        Assert.Equal("ハウスとは何ですか？", answer);
    }

    [Fact]
    public async Task Social_post_through_the_server_masks_the_name_before_and_after_the_model()
    {
        using var ai = new LocalAiSetup(model: true, server: LocalAiSetup.StandInPath);
        using var host = new LlamaServerHost(ai.Options);
        var useCase = new GenerateSocialPostUseCase(new LlamaServerSocialPostGenerator(host, new OfflineSocialPostComposer()));

        var draft = await useCase.ExecuteAsync("鑑定テーマ: サンプル 花子さんの恋愛／太陽: 水瓶座", ["西洋占星術", "#占い"], ["サンプル 花子"]);

        // Here the brief holds the listed name exactly, so the whole name becomes a single 〇〇. The
        // tag passed as #占い comes out with one # only, next to the tag that had none.
        Assert.Equal("鑑定テーマ: 〇〇さんの恋愛／太陽: 水瓶座\n\n#西洋占星術 #占い", draft.Text);
    }
}
