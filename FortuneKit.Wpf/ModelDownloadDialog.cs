/*
 * Checks at start that the local AI model is in place, as LlamaServerHost looks for it (the model
 * variable, else the app's models folder; nothing when the disable variable is set). When the
 * default model is missing it offers the download: a Yes fetches the options' URL into a .part
 * file beside the model's place, with a progress window, checks the SHA-256 and only then moves
 * the file into place. Without the model the app's offline paths answer, so a No, a cancel or a
 * failure lets the program start all the same.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using FortuneKit.LocalAi;

namespace FortuneKit.Wpf;

/// <summary>ローカルAIモデルの確認と、無いときのダウンロード。</summary>
public static class ModelDownloadDialog
{
    private const string Caption = "ローカルAIモデル";

    /// <summary>モデルが使える状態なら true（既定の置き場所に無ければダウンロードを提案する）。</summary>
    public static bool EnsureModel(LocalAiOptions options, Window? owner)
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(options.DisableEnvVar))) return false;
        var configured = Environment.GetEnvironmentVariable(options.ModelPathEnvVar);
        // A model variable that points at a missing file is the user's setting: nothing is fetched.
        if (!string.IsNullOrWhiteSpace(configured)) return File.Exists(configured.Trim());
        var path = options.DefaultModelPath;
        if (File.Exists(path)) return true;
        var megabytes = options.ModelSizeBytes / 1048576;
        if (MessageBox.Show($"ローカルAIのモデル（{options.ModelFileName}、約{megabytes:N0}MB）が見つかりません。今ダウンロードしますか？\n" +
                "ダウンロードしない場合も、AIアシスタントと文章整形は簡易モードで使えます。",
                Caption, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return false;

        var label = new TextBlock { Text = "接続中…", Margin = new Thickness(0, 0, 0, 8) };
        var bar = new ProgressBar { Height = 18, Maximum = options.ModelSizeBytes };
        var window = new Window
        {
            Title = Caption, Width = 460, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Content = new StackPanel { Margin = new Thickness(16), Children = { label, bar } }
        };
        var cancel = new CancellationTokenSource();
        string? error = null;
        window.Closing += (_, _) => cancel.Cancel();
        window.Loaded += async (_, _) =>
        {
            var progress = new Progress<long>(done =>
            {
                bar.Value = done;
                label.Text = $"ダウンロード中… {done / 1048576:N0} / {megabytes:N0} MB";
            });
            try { await DownloadAsync(options.ModelUrl, options.ModelSha256, path, progress, cancel.Token); }
            catch (Exception ex) when (!cancel.IsCancellationRequested) { error = ex.Message; }
            catch (Exception) { }
            if (window.IsVisible) window.Close();
        };
        // Closing this first window must not end the application, which has no main window yet.
        var app = System.Windows.Application.Current;
        var shutdownMode = app?.ShutdownMode;
        if (app is not null) app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        window.ShowDialog();
        if (app is not null) app.ShutdownMode = shutdownMode!.Value;
        if (error is not null)
            MessageBox.Show($"モデルをダウンロードできませんでした：{error}", Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        return File.Exists(path);
    }

    private static async Task DownloadAsync(string url, string sha256, string path, IProgress<long> progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var part = path + ".part";
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(part))
            {
                var buffer = new byte[1 << 20];
                long done = 0;
                for (int read; (read = await source.ReadAsync(buffer, cancellationToken)) > 0;)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    hash.AppendData(buffer, 0, read);
                    progress.Report(done += read);
                }
            }
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ダウンロードしたファイルの SHA-256 が一致しません。");
            File.Move(part, path, true);
        }
        finally
        {
            if (File.Exists(part)) File.Delete(part);
        }
    }
}
