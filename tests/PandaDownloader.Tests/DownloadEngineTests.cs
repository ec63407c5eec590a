/*
 * Tests DownloadEngine end to end against MediaServer, a local HTTP server that serves generated
 * media, using the stub tools under stubs. Each download test writes into its own temporary output
 * folder, which Dispose removes afterwards. The tests check fetching, downloading, clipping,
 * version lookup and missing tools. Static helpers are tested directly: time parsing, URL checks,
 * audio argument building and cancellation in ProcessRunner.
 */
using PandaDownloader.Services;

namespace PandaDownloader.Tests;

/// <summary>
/// xUnit makes a new instance per test, so each test gets a fresh engine and folder, while the
/// MediaServer fixture is shared across the class.
/// </summary>
public sealed class DownloadEngineTests(MediaServer server) : IClassFixture<MediaServer>, IDisposable {
  readonly DownloadEngine engine = new(MediaServer.Stubs);
  readonly string folder = Directory.CreateTempSubdirectory("panda-out").FullName;

  /// <summary>
  /// The true flag picks the atempo chain rather than resampling, as AudioArguments shows. The
  /// zeros leave bass and treble flat.
  /// </summary>
  DownloadOptions Options(string format, string quality = "Best (320kbps)", double speed = 1, int volume = 0, double? start = null, double? end = null) =>
    new(format, quality, folder, speed, true, volume, 0, 0, false, start, end);

  /// <summary>
  /// Runs the stub ffprobe and parses its first output line with the invariant culture, so a
  /// decimal point parses under any locale.
  /// </summary>
  static async Task<double> Duration(string file) {
    var probe = await ProcessRunner.RunAsync(Path.Combine(MediaServer.Stubs, "bin", "ffprobe.exe"), ["-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", file], null, default);
    return double.Parse(probe.Output[0], System.Globalization.CultureInfo.InvariantCulture);
  }

  [Fact]
  public async Task FetchReadsTheServedTitle() {
    var info = await engine.FetchAsync(server.BaseUrl + "tone.mp4", null, default);
    Assert.Equal("tone", info.Title);
  }

  [Fact]
  public async Task Mp3WithStudioSettingsLandsInTheFolder() {
    var lines = new List<string>();
    var file = await engine.DownloadAsync(server.BaseUrl + "tone.mp4", Options("MP3", speed: 1.5, volume: 3), lines.Add, default);
    Assert.Equal(Path.Combine(folder, "tone [tone].mp3"), file);
    // The source tone lasts 5 s, so at speed 1.5 it should last about 3.33 s.
    Assert.InRange(await Duration(file), 3, 3.8);
    Assert.Contains(lines, l => l.StartsWith(DownloadEngine.ProgressPrefix));
    // The working folder .panda_tmp must still exist after a successful download, and it must be
    // empty.
    Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, ".panda_tmp")));
  }

  [Fact]
  public async Task FlacLandsInTheFolder() {
    var file = await engine.DownloadAsync(server.BaseUrl + "tone.mp4", Options("FLAC"), null, default);
    Assert.Equal(".flac", Path.GetExtension(file));
    Assert.True(File.Exists(file));
  }

  [Fact]
  public async Task Mp4ClipIsNamedAndCut() {
    var file = await engine.DownloadAsync(server.BaseUrl + "tone.mp4", Options("MP4", "720p", start: 1, end: 3), null, default);
    // Cutting from second 1 to second 3 should give about 2 s. The expected name shows how the
    // range appears in the file name.
    Assert.Equal(Path.Combine(folder, "tone [tone] [clip 0.01-0.03].mp4"), file);
    Assert.InRange(await Duration(file), 1.5, 2.6);
  }

  [Fact]
  public async Task VersionIsThePackagedOne() => Assert.Equal("2023.03.04", await engine.VersionAsync(default));

  [Fact]
  public async Task SilentVideoAsMp3FailsWithNoSoundTrack() {
    // silent.mp4 is made with no sound arguments, so it has only a video stream.
    var error = await Assert.ThrowsAsync<IOException>(() => engine.DownloadAsync(server.BaseUrl + "silent.mp4", Options("MP3"), null, default));
    Assert.Contains("no sound track", error.Message);
    // GetFiles ignores subfolders, so a leftover .panda_tmp folder does not fail this check.
    Assert.Empty(Directory.GetFiles(folder));
  }

  [Fact]
  public async Task MissingComponentsAreNamed() {
    // An empty temporary folder holds none of the tools, so the engine is not ready and names all
    // four missing tools in order.
    var empty = new DownloadEngine(folder);
    Assert.False(empty.IsReady);
    var error = await Assert.ThrowsAsync<FileNotFoundException>(() => empty.FetchAsync(server.BaseUrl + "tone.mp4", null, default));
    Assert.Equal("Missing components: yt-dlp.exe, ffmpeg.exe, ffprobe.exe, deno.exe", error.Message);
    Assert.Equal("", await empty.VersionAsync(default));
  }

  /// <summary>
  /// A bare number counts as minutes, so 1.5 gives 90. Clock forms are m:s or h:m:s, so 1:02:03.5
  /// gives 3600 + 120 + 3.5 = 3723.5. Empty text gives 0.
  /// </summary>
  [Theory]
  [InlineData("", 0)]
  [InlineData("1.5", 90)]
  [InlineData("1:30", 90)]
  [InlineData("1:02:03.5", 3723.5)]
  public void ParseTimeReadsMinutesAndClocks(string text, double seconds) => Assert.Equal(seconds, DownloadEngine.ParseTime(text));

  /// <summary>
  /// Four fields, a seconds value of 60, a negative value and text that is not a number all raise
  /// FormatException.
  /// </summary>
  [Theory]
  [InlineData("1:2:3:4")]
  [InlineData("1:60")]
  [InlineData("-1")]
  [InlineData("abc")]
  public void ParseTimeRefusesBadTimes(string text) => Assert.Throws<FormatException>(() => DownloadEngine.ParseTime(text));

  /// <summary>
  /// Only absolute http and https links pass. User info, spaces and a missing scheme are refused.
  /// </summary>
  [Theory]
  [InlineData("https://example.com/watch?v=1", true)]
  [InlineData("http://127.0.0.1:8080/a.mp4", true)]
  [InlineData("ftp://example.com/a.mp4", false)]
  [InlineData("https://user@example.com/a", false)]
  [InlineData("https://example.com/a b", false)]
  [InlineData("example.com/a", false)]
  public void ValidUrlTakesOnlyPlainWebLinks(string url, bool valid) => Assert.Equal(valid, DownloadEngine.ValidUrl(url));

  [Fact]
  public void AudioArgumentsBuildTheFilterChain() {
    // Speed 1.25, volume 2, bass -3 and treble 4 with the flag set become one -af chain. Quality
    // 192 kbps becomes -b:a 192k.
    var keep = DownloadEngine.AudioArguments(new("MP3", "192 kbps", folder, 1.25, true, 2, -3, 4, false, null, null), "in", "out.mp3");
    Assert.Equal(["-hide_banner", "-nostdin", "-n", "-i", "in", "-vn", "-af", "atempo=1.25,volume=2dB,bass=g=-3,treble=g=4", "-c:a", "libmp3lame", "-b:a", "192k", "out.mp3"], keep);
    var pitch = DownloadEngine.AudioArguments(new("MP3", "128 kbps", folder, 0.5, false, 0, 0, 0, false, null, null), "in", "out.mp3");
    // With the flag cleared, speed 0.5 is applied by changing the sample rate, printed with two
    // decimals, between two resamples to 48000.
    Assert.Contains("aresample=48000,asetrate=48000*0.50,aresample=48000", pitch);
    Assert.Contains("128k", pitch);
    // The quality label "Best (320kbps)" maps to a bitrate of 320k.
    Assert.Contains("320k", DownloadEngine.AudioArguments(Options("MP3"), "in", "out.mp3"));
    var flac = DownloadEngine.AudioArguments(Options("FLAC"), "in", "out.flac");
    // FLAC with neutral settings gets no filter and ends with the flac codec and the output path.
    Assert.DoesNotContain("-af", flac);
    Assert.Equal(["-c:a", "flac", "out.flac"], flac[^3..]);
  }

  [Fact]
  public async Task ProcessRunnerEndsALongChildOnCancel() {
    using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
    var watch = System.Diagnostics.Stopwatch.StartNew();
    // The child would sleep for 30 s. The 5-second limit shows it was ended on cancel and not
    // waited for.
    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ProcessRunner.RunAsync("sh", ["-c", "sleep 30; echo late"], null, cancel.Token));
    Assert.InRange(watch.Elapsed.TotalSeconds, 0, 5);
  }

  public void Dispose() => Directory.Delete(folder, true);
}
