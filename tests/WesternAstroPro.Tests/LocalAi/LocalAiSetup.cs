/*
 * Test helper: local-AI options whose environment variables carry names unique to one test, a
 * temporary folder with a dummy model file, and the path of the built llama-server stand-in.
 * Dispose clears the variables and deletes the folder.
 */
using System.Diagnostics;
using System.Reflection;
using FortuneKit.LocalAi;

namespace WesternAstroPro.Tests.LocalAi;

internal sealed class LocalAiSetup : IDisposable
{
    public const string Trailer = "本鑑定は西洋占星術上の傾向整理としてお読みください。";
    public const string Guidance = "このPCでは軽量AIが利用できないため、AIによる回答はできません。";

    private readonly string _dir = Directory.CreateTempSubdirectory("wap-localai-").FullName;

    public LocalAiOptions Options { get; }
    public string ModelPath => Path.Combine(_dir, "model.gguf");

    /// <param name="server">Path for the server variable: null leaves it unset.</param>
    public LocalAiSetup(bool model, string? server, bool disabled = false)
    {
        var prefix = "WAP_TEST_" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
        Options = new LocalAiOptions("WesternAstroProTest-" + prefix, prefix + "_DISABLE", prefix + "_MODEL",
            "absent.gguf", "", "", 0);
        File.WriteAllText(ModelPath, "GGUF");
        Environment.SetEnvironmentVariable(Options.ModelPathEnvVar, model ? ModelPath : Path.Combine(_dir, "none.gguf"));
        Environment.SetEnvironmentVariable(Options.ServerPathEnvVar, server);
        Environment.SetEnvironmentVariable(Options.DisableEnvVar, disabled ? "1" : null);
    }

    public static string StandInPath => Path.Combine(
        typeof(LocalAiSetup).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "LlamaServerStandInDir").Value!,
        OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server");

    public static HashSet<int> ServerProcessIds() =>
        Process.GetProcessesByName("llama-server").Select(p => { using (p) return p.Id; }).ToHashSet();

    public void Dispose()
    {
        foreach (var name in new[] { Options.ModelPathEnvVar, Options.ServerPathEnvVar, Options.DisableEnvVar })
            Environment.SetEnvironmentVariable(name, null);
        Directory.Delete(_dir, true);
    }
}
