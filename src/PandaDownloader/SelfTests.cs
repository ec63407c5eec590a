/*
 * Runs the app's self-checks. Each failure is reported by throwing. It first checks that a child
 * copy of this executable can be cancelled promptly. It then renders every page of a new main
 * window to a PNG in the given folder. When network is set, it also fetches a short public video
 * and downloads it as MP3 and as MP4, checking that both files exist.
 */
using System.Diagnostics;
using PandaDownloader.Services;
using PandaDownloader.ViewModels;

namespace PandaDownloader;

public static class SelfTests
{
    // A short public video for --network-test: "Me at the zoo".
    private const string NetworkUrl = "https://www.youtube.com/watch?v=jNQXAC9IVRw";

    public static async Task RunAsync(string folder, bool network)
    {
        Directory.CreateDirectory(folder);
        SettingsStore store = new(folder);
        DownloadEngine engine = new();

        Stopwatch watch = Stopwatch.StartNew();
        using (CancellationTokenSource cancel = new(TimeSpan.FromSeconds(1)))
        {
            try
            {
                // The child gets a delay flag and the token fires after one second, so returning
                // normally means the cancellation never took effect.
                await ProcessRunner.RunAsync(Environment.ProcessPath!, ["--test-child-delay"], null, cancel.Token);
                throw new InvalidOperationException("The test child ran to its end instead of being cancelled.");
            }
            catch (OperationCanceledException)
            {
            }
        }
        // Timed from before the child starts, so this limit allows for startup and the tree kill
        // on top of the one-second cancel.
        if (watch.Elapsed > TimeSpan.FromSeconds(10))
            throw new TimeoutException($"Cancelling the test child took {watch.Elapsed.TotalSeconds:0.0} s.");

        MainWindow window = new(store, engine);
        foreach (string page in MainViewModel.Pages)
            window.RenderPage(page, Path.Combine(folder, page + ".png"));

        if (!network) return;
        await engine.FetchAsync(NetworkUrl, null, CancellationToken.None);
        // Speed 1 with pitch kept, zero volume, bass and treble, no subtitles and no start or end.
        // The MP4 run reuses these with only format and quality changed.
        DownloadOptions options = new("MP3", MainViewModel.Bitrates[0], folder, 1, true, 0, 0, 0, false, null, null);
        string mp3 = await engine.DownloadAsync(NetworkUrl, options, null, CancellationToken.None, testClipSeconds: 5);
        string mp4 = await engine.DownloadAsync(NetworkUrl, options with { Format = "MP4", Quality = "720p" }, null, CancellationToken.None, testClipSeconds: 5);
        if (!File.Exists(mp3) || !File.Exists(mp4))
            throw new FileNotFoundException("The network test did not save both files.");
    }
}
