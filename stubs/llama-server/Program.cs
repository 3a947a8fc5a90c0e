/*
 * Stand-in for llama.cpp's llama-server program, which (with its GGUF model) can't be had here.
 * It takes the same command line as the real server (-m MODEL --host 127.0.0.1 --port N; only
 * --port is read) and listens on 127.0.0.1 at that port. GET /health answers {"status":"ok"};
 * POST /v1/chat/completions answers in the OpenAI chat format with the last user message's text
 * returned unchanged. It does no language work. FortuneKit.LocalAi.LlamaServerHost starts and
 * stops it.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var portIndex = Array.IndexOf(args, "--port");
if (portIndex < 0 || portIndex + 1 >= args.Length || !int.TryParse(args[portIndex + 1], out var port))
{
    Console.Error.WriteLine("usage: llama-server -m MODEL --port N");
    return 1;
}

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
while (true)
{
    var context = await listener.GetContextAsync();
    var (status, body) = Answer(context.Request);
    var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

static (int Status, JsonNode Body) Answer(HttpListenerRequest request)
{
    var path = request.Url?.AbsolutePath ?? "";
    if (request.HttpMethod == "GET" && path == "/health")
        return (200, new JsonObject { ["status"] = "ok" });
    if (request.HttpMethod != "POST" || path != "/v1/chat/completions")
        return (404, new JsonObject { ["error"] = "not found" });

    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
    string? text;
    try
    {
        text = JsonNode.Parse(reader.ReadToEnd())?["messages"]?.AsArray()
            .LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.GetValue<string>();
    }
    catch (JsonException)
    {
        text = null;
    }
    if (text is null)
        return (400, new JsonObject { ["error"] = "no user message" });

    var message = new JsonObject { ["role"] = "assistant", ["content"] = text };
    var choice = new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = "stop" };
    return (200, new JsonObject { ["object"] = "chat.completion", ["choices"] = new JsonArray(choice) });
}
