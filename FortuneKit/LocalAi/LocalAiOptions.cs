/*
 * Settings of the local AI: the app's data folder name, the environment variables that switch the
 * AI off and point at a model file, and the GGUF model the app expects (file name, download
 * source, SHA-256 and size). The variable that points at the llama-server program is named after
 * the model variable (…_MODEL becomes …_SERVER). A downloaded model lives under
 * LocalApplicationData\<AppFolderName>\models.
 */
namespace FortuneKit.LocalAi;

/// <summary>ローカルAI（llama-server と GGUF モデル）の設定。</summary>
public sealed record LocalAiOptions(
    string AppFolderName, string DisableEnvVar, string ModelPathEnvVar, string ModelFileName,
    string ModelUrl, string ModelSha256, long ModelSizeBytes)
{
    /// <summary>llama-server 本体のパスを指す環境変数名（例: WESTERN_ASTRO_PRO_LLM_SERVER）。</summary>
    public string ServerPathEnvVar =>
        (ModelPathEnvVar.EndsWith("_MODEL", StringComparison.Ordinal) ? ModelPathEnvVar[..^6] : ModelPathEnvVar) + "_SERVER";

    /// <summary>ダウンロードしたモデルの置き場所。</summary>
    public string DefaultModelPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName, "models", ModelFileName);
}
