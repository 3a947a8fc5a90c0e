/*
 * Runs llama.cpp's llama-server program for the app and talks to it. The model file comes from
 * the model variable, else from the app's models folder; the program from the server variable,
 * else from beside the app. The AI is available when the disable variable is unset and both files
 * exist. The first chat starts the server on a free loopback port (-m MODEL --host 127.0.0.1
 * --port N), waits until GET /health answers, then posts to /v1/chat/completions. Nothing leaves
 * the PC. Dispose stops the server.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace FortuneKit.LocalAi;

/// <summary>ローカルの llama-server を起動・停止し、HTTP で対話する。</summary>
public sealed class LlamaServerHost(LocalAiOptions options) : IDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(2);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private Process? _process;
    private Uri? _baseUri;

    /// <summary>見つかったモデルファイルのパス（無ければ null）。</summary>
    public string? ModelPath => ExistingFile(options.ModelPathEnvVar, options.DefaultModelPath);

    private string? ServerPath => ExistingFile(options.ServerPathEnvVar,
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server"));

    /// <summary>無効化されておらず、モデルと llama-server の両方があるとき true。</summary>
    public bool IsAvailable() =>
        string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(options.DisableEnvVar))
        && ModelPath is not null && ServerPath is not null;

    /// <summary>システムプロンプトと利用者の文を送り、モデルの応答本文を返す（初回にサーバーを起動）。</summary>
    public async Task<string> ChatAsync(string systemPrompt, string userText, CancellationToken cancellationToken = default)
    {
        var baseUri = await EnsureStartedAsync(cancellationToken);
        var request = new JsonObject
        {
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = systemPrompt },
                new JsonObject { ["role"] = "user", ["content"] = userText }),
            ["temperature"] = 0.2,
            ["stream"] = false,
        };
        using var content = new StringContent(request.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync(new Uri(baseUri, "v1/chat/completions"), content, cancellationToken);
        response.EnsureSuccessStatusCode();
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return body?["choices"]?[0]?["message"]?["content"]?.GetValue<string>().Trim()
            ?? throw new InvalidOperationException("llama-server の応答に本文がありません。");
    }

    public void Dispose()
    {
        StopServer();
        _http.Dispose();
    }

    private async Task<Uri> EnsureStartedAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_process is { HasExited: false } && _baseUri is not null) return _baseUri;
            StopServer();
            var (server, model) = (ServerPath, ModelPath);
            if (server is null || model is null || !IsAvailable())
                throw new InvalidOperationException("ローカルAIは利用できません。");

            var port = FreeLoopbackPort().ToString(CultureInfo.InvariantCulture);
            var start = new ProcessStartInfo(server)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (var arg in new[] { "-m", model, "--host", "127.0.0.1", "--port", port }) start.ArgumentList.Add(arg);
            _process = Process.Start(start) ?? throw new InvalidOperationException("llama-server を起動できません。");
            // The server's log is read and dropped, so a full pipe never blocks it.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            var baseUri = new Uri($"http://127.0.0.1:{port}/");
            await WaitUntilHealthyAsync(_process, baseUri, cancellationToken);
            return _baseUri = baseUri;
        }
        catch
        {
            StopServer();
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task WaitUntilHealthyAsync(Process process, Uri baseUri, CancellationToken cancellationToken)
    {
        // Loading a model takes a while; /health answers 503 until it is ready.
        var deadline = DateTime.UtcNow + StartTimeout;
        while (true)
        {
            if (process.HasExited)
                throw new InvalidOperationException($"llama-server が終了しました（終了コード {process.ExitCode}）。");
            try
            {
                using var response = await _http.GetAsync(new Uri(baseUri, "health"), cancellationToken);
                if (response.IsSuccessStatusCode) return;
            }
            catch (HttpRequestException)
            {
                // Not listening yet.
            }
            if (DateTime.UtcNow > deadline) throw new TimeoutException("llama-server が応答しません。");
            await Task.Delay(200, cancellationToken);
        }
    }

    private void StopServer()
    {
        if (_process is null) return;
        try
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
        }
        catch (InvalidOperationException)
        {
            // It had already exited.
        }
        _process.Dispose();
        _process = null;
        _baseUri = null;
    }

    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static string? ExistingFile(string envVar, string fallback)
    {
        var configured = Environment.GetEnvironmentVariable(envVar);
        var path = string.IsNullOrWhiteSpace(configured) ? fallback : configured.Trim();
        return File.Exists(path) ? path : null;
    }
}
