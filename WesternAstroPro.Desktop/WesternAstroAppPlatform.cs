/*
 * Central settings for the app. They cover the per-user data folder and the JSON and token files
 * kept in it, the embedded license public key, and the wording used by the AI polisher. They also
 * build the options for the SQLite store, the local AI model and backups. CreateDataOptions lets
 * environment variables override both the database folder and its key.
 */
using System.Text;
using FortuneKit.Data.Sqlite;
using FortuneKit.LocalAi;
using FortuneKit.Security;

namespace WesternAstroPro.Desktop;

internal static class WesternAstroAppPlatform
{
    public const string AppDataFolderName = "WesternAstroPro";
    /// <summary>
    /// Public counterpart of the seller's signing key. LicenseCli.GenerateKeys prints the PEM that
    /// belongs here.
    /// </summary>
    public const string LicensePublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPJYqiMwt7fVVeUiJ66YZyYZIwOZr\nZabTGQHIPUK5rNH81CjyhmYLtFZWrcUm7MuhxjQ0VUdO5kDeA75XkTfBRg==\n-----END PUBLIC KEY-----";
    /// <summary>
    /// A Japanese instruction that tells the model to smooth wording only. It must keep
    /// astrological terms, 【】 headings and structure, and add no new claims.
    /// </summary>
    public const string PolisherSystemPrompt = "あなたは西洋占星術の鑑定文を整える日本語の編集者です。渡された鑑定文を、意味・事実・占いの判断を一切変えずに、より自然で読みやすい敬体の日本語へ整えてください。太陽・月・水星・金星・火星・木星・土星・天王星・海王星・冥王星・ASC・MC・ハウス・牡羊座〜魚座・コンジャンクション・オポジション・トライン・スクエア・セクスタイル・トロピカル・プラシダス・トランジット・プログレッションなどの占い専門用語は意味を解釈し直さず、そのままの表記で残すこと。新しい主張・断定・運勢の予言・誇張は決して追加しないこと。同じ内容を繰り返さないこと。セクション見出し【...】と文章の構成はそのまま保つこと。出力は整えた鑑定文の本文のみとし、説明や前置き・箇条書き化は行わないこと。";
    public const string OfflinePolisherTrailer = "本鑑定は西洋占星術上の傾向整理としてお読みください。";

    public const string ChatUnavailableGuidance = "このPCでは軽量AIが利用できないため、AIによる回答はできません。操作方法は「お読みください」ガイド、占いの用語は「マスタ」→「用語辞典」をご覧ください。";

    /// <summary>
    /// Computed on every read. Every path below is nested under
    /// LocalApplicationData\WesternAstroPro.
    /// </summary>
    public static string LocalAppDataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppDataFolderName);
    public static string LicenseTokenPath => Path.Combine(LocalAppDataRoot, "license-premium.token");
    public static string AppStatePath => Path.Combine(LocalAppDataRoot, "app-state.json");
    public static string PractitionerProfilePath => Path.Combine(LocalAppDataRoot, "practitioner-profile.json");
    public static string ReportLayoutPath => Path.Combine(LocalAppDataRoot, "report-layout.json");
    public static string CockpitNoteStorePath => Path.Combine(LocalAppDataRoot, "cockpit-notes.json");
    public static string MailTemplateStorePath => Path.Combine(LocalAppDataRoot, "mail-templates.json");

    public static SqliteDataOptions CreateDataOptions()
    {
        var dataDirRaw = Environment.GetEnvironmentVariable("WESTERN_ASTRO_PRO_DATA_DIR");
        // Example: with the variable unset, the database is
        // LocalApplicationData\WesternAstroPro\Data\western-astro-pro.db. A set value is trimmed
        // and used as the folder.
        var dataDir = string.IsNullOrWhiteSpace(dataDirRaw) ? Path.Combine(LocalAppDataRoot, "Data") : dataDirRaw.Trim();
        var databasePath = Path.Combine(dataDir, "western-astro-pro.db");
        var keyRaw = Environment.GetEnvironmentVariable("WESTERN_ASTRO_PRO_DB_KEY");
        // A set key variable takes priority; otherwise the key is derived from the user and
        // machine names.
        var key = string.IsNullOrWhiteSpace(keyRaw) ? DeriveLocalDevelopmentKey() : keyRaw.Trim();
        return new SqliteDataOptions(databasePath, key);
    }

    private static string DeriveLocalDevelopmentKey()
    {
        var material = $"{Environment.UserName}|{Environment.MachineName}|{AppDataFolderName}";
        // Produces 64 uppercase hex characters, the same for the same user and machine. A database
        // opened under another account or PC therefore gets a different key.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Built once and shared. The arguments give the folder name, two environment variable names, a
    /// model file name with its source, and two fixed values read by LocalAiOptions.
    /// </summary>
    public static LocalAiOptions LocalAi { get; } = new(
        AppDataFolderName, "WESTERN_ASTRO_PRO_DISABLE_LLM", "WESTERN_ASTRO_PRO_LLM_MODEL",
        "qwen2.5-1.5b-instruct-q4_k_m.gguf",
        "https://huggingface.co/Qwen/Qwen2.5-1.5B-Instruct-GGUF/resolve/main/qwen2.5-1.5b-instruct-q4_k_m.gguf",
        "6a1a2eb6d15622bf3c96857206351ba97e1af16c30d7a74ee38970e434e9407e", 1_117_320_736L);

    public static BackupFormatOptions BackupFormat { get; } = new("WESTERN_ASTRO_BACKUP_V1", "WesternAstroProBackup", "western-astro-pro");
}
