/*
 * Drives the bundled yt-dlp, ffmpeg and ffprobe executables from the bin folder under Root to read
 * media metadata, download video or audio, and convert audio with optional speed and tone filters.
 * Every run is a child process through ProcessRunner, built on the shared BaseArguments list.
 * DownloadAsync lets yt-dlp finish into a per-call scratch folder, reads the final path from a
 * tagged output line, then either moves the video and subtitles into the chosen folder or runs
 * ffmpeg to write the audio file there. The scratch folder is deleted on every exit path. Failures
 * surface as IOException carrying the last error line from the tool.
 */
using System.Text.Json;

namespace PandaDownloader.Services;

public sealed class DownloadEngine {
  /// <summary>
  /// Marker prefixes written into tool output lines so callers and DownloadAsync can pick progress,
  /// finished-file and conversion lines out of ordinary log text.
  /// </summary>
  public const string ProgressPrefix = "PANDA_PROGRESS:", FilePrefix = "PANDA_FILE:", ConvertPrefix = "PANDA_CONVERT:";
  public static readonly string[] Components = ["yt-dlp.exe", "ffmpeg.exe", "ffprobe.exe", "deno.exe"];
  public string Root { get; } public string Bin => Path.Combine(Root, "bin");
  public DownloadEngine(string? root = null) => Root = root ?? AppContext.BaseDirectory;
  /// <summary>
  /// Rechecks the disk on every access, so a component added or removed while the app runs is seen
  /// at the next call.
  /// </summary>
  public string[] MissingComponents => [.. Components.Where(n => !File.Exists(Path.Combine(Bin, n)))];
  public bool IsReady => MissingComponents.Length == 0;
  /// <summary>
  /// Shared by fetch and download: local yt-dlp config is ignored, existing files are not
  /// overwritten, and ffmpeg and deno are taken from Bin rather than the system path.
  /// </summary>
  public List<string> BaseArguments() => ["--ignore-config", "--encoding", "utf-8", "--no-playlist", "--newline", "--progress", "--no-colors", "--windows-filenames", "--no-overwrites", "--socket-timeout", "25", "--retries", "3", "--ffmpeg-location", Bin, "--js-runtimes", $"deno:{Path.Combine(Bin, "deno.exe")}"];
  /// <summary>
  /// Accepts only absolute http or https links with a host, no embedded user:password part and no
  /// whitespace anywhere, so a pasted string cannot carry extra tokens.
  /// </summary>
  public static bool ValidUrl(string text) => !text.Any(char.IsWhiteSpace) && Uri.TryCreate(text, UriKind.Absolute, out var u) && (u.Scheme is "http" or "https") && !string.IsNullOrWhiteSpace(u.Host) && string.IsNullOrEmpty(u.UserInfo);
  /// <summary>
  /// Converts user input to seconds; a single number means minutes. "1.5" gives 1.5 * 60 = 90,
  /// "1:30" gives 1 * 60 + 30 = 90, "1:02:03" gives 3723; blank gives 0.
  /// </summary>
  public static double ParseTime(string? text) {
    if (string.IsNullOrWhiteSpace(text)) return 0;
    var parts = text.Trim().Replace(',', '.').Split(':');
    var total = 0.0;
    if (parts.Length > 3) throw new FormatException("Enter minutes (1.5), mm:ss (1:30), or hh:mm:ss.");
    for (var i = 0; i < parts.Length; i++) {
      // Every part after the first must be below 60, so "1:60" is rejected while "90:00" is
      // accepted; commas are already turned into decimal points.
      if (!double.TryParse(parts[i], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) || value < 0 || (i > 0 && value >= 60)) throw new FormatException("Enter a valid time: minutes, mm:ss, or hh:mm:ss.");
      total = total * 60 + value;
    }
    // A lone value was read as minutes, so scale it to seconds.
    if (parts.Length == 1) total *= 60;
    return total;
  }
  public async Task<MediaInfo> FetchAsync(string url, Action<string>? log, CancellationToken cancellation) {
    if (!ValidUrl(url)) throw new ArgumentException("Please paste a valid media link.");
    EnsureComponents();
    var args = BaseArguments(); args.AddRange(["--skip-download", "--dump-single-json", "--", url]);
    // The JSON dump arrives on stdout and is kept out of the log by skipping lines that begin with
    // '{'.
    var result = await ProcessRunner.RunAsync(Path.Combine(Bin, "yt-dlp.exe"), args, text => { if (!text.StartsWith('{')) log?.Invoke(text); }, cancellation);
    if (result.ExitCode != 0) throw new IOException(Failure(result));
    // The captured output lines are joined back together so a dump split across lines still parses
    // as one document.
    using var document = JsonDocument.Parse(string.Join("\n", result.Output));
    var root = document.RootElement;
    // Missing or null fields become "Media" and "Unknown"; the uploader falls back to the channel;
    // a non-numeric duration gives 0, and fractional seconds are truncated.
    return new(root.TryGetProperty("title", out var title) ? title.GetString() ?? "Media" : "Media", root.TryGetProperty("uploader", out var up) ? up.GetString() ?? "Unknown" : root.TryGetProperty("channel", out var ch) ? ch.GetString() ?? "Unknown" : "Unknown", root.TryGetProperty("duration", out var duration) && duration.ValueKind == JsonValueKind.Number && duration.TryGetDouble(out var seconds) ? (int)seconds : 0);
  }
  public async Task<string> DownloadAsync(string url, DownloadOptions o, Action<string>? line, CancellationToken cancellation, double? testClipSeconds = null) {
    EnsureComponents();
    // yt-dlp stages and merges into a scratch folder inside the output folder.
    Directory.CreateDirectory(o.Folder);
    // A fresh GUID folder per call keeps parallel downloads into the same folder from seeing each
    // other's partial files.
    var scratch = Path.Combine(o.Folder, ".panda_tmp", Guid.NewGuid().ToString("N"));
    var args = BaseArguments();
    // The --print line reports the final path after yt-dlp's own move, which is how the result
    // file is found below.
    args.AddRange(["-P", scratch, "-o", "%(title).140B [%(id)s].%(ext)s", "--progress-template", "download:" + ProgressPrefix + "%(progress._percent_str)s|%(progress._speed_str)s|%(progress._eta_str)s", "--print", "after_move:" + FilePrefix + "%(filepath)s"]);
    if (o.Format == "MP4") {
      // Any quality not listed, such as a "best" choice, gives 0 and means no height cap.
      var limit = o.Quality switch { "720p" => 720, "1080p" => 1080, "1440p" => 1440, "4K" => 2160, _ => 0 };
      args.AddRange(["-f", limit == 0 ? "bv*+ba/b" : $"bv*[height<={limit}]+ba/b[height<={limit}]/b", "--merge-output-format", "mp4", "--recode-video", "mp4"]);
      if (o.Subtitles) args.AddRange(["--write-subs", "--write-auto-subs", "--sub-langs", "en.*,nl.*", "--sub-format", "srt/vtt/best"]);
    } else {
      // /b falls back to a muxed file when a source offers no audio-only stream.
      args.AddRange(["-f", "ba/b"]);
    }
    // A test clip wins over the user's trim; trimming is applied only to MP4, and a missing end
    // becomes "inf", e.g. start 90 gives "*90-inf".
    if (testClipSeconds is double test) args.AddRange(["--download-sections", "*0-" + test.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
    else if (o.Format == "MP4" && o.Start is not null) args.AddRange(["--download-sections", "*" + o.Start.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + (o.End?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "inf")]);
    args.AddRange(["--", url]);
    try {
      var result = await ProcessRunner.RunAsync(Path.Combine(Bin, "yt-dlp.exe"), args, line, cancellation);
      if (result.ExitCode != 0) throw new IOException(Failure(result));
      // The last tagged line is taken, and the prefix is cut off to leave the path.
      var source = result.Output.LastOrDefault(x => x.StartsWith(FilePrefix, StringComparison.Ordinal))?[FilePrefix.Length..];
      if (source is null || !File.Exists(source)) throw new IOException("No completed file was reported by the download engine.");
      if (o.Format == "MP4") {
        // Rounded times label the clip, e.g. start 95.4 with no end gives " [clip 1.35-end]".
        var suffix = o.Start is not null ? " [clip " + ClipName(o.Start.Value) + "-" + (o.End is null ? "end" : ClipName(o.End.Value)) + "]" : "";
        var final = MoveToFolder(source, o.Folder, suffix);
        // Keep the subtitles: move them beside the video, after its title.
        foreach (var sub in Directory.GetFiles(scratch).Where(f => f.EndsWith(".srt", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".vtt", StringComparison.OrdinalIgnoreCase)))
          MoveToFolder(sub, o.Folder, "");
        return final;
      }
      // Audio-only options never drop a silent video on the user: say so
      // clearly instead. Probe failures stay harmless (conversion decides).
      if (!await HasAudioAsync(source, cancellation)) throw new IOException("This video has no sound track, so it cannot be saved as " + o.Format + ". Choose MP4 to keep the video.");
      line?.Invoke(ConvertPrefix + "Applying your audio studio settings…");
      var extension = o.Format == "MP3" ? ".mp3" : ".flac";
      var baseName = Path.GetFileNameWithoutExtension(source);
      var target = Path.Combine(o.Folder, baseName + extension);
      // ffmpeg runs with -n, so a free name is found first: "x.mp3", then "x (2).mp3", "x
      // (3).mp3".
      for (var n = 2; File.Exists(target);) target = Path.Combine(o.Folder, baseName + $" ({n++})" + extension);
      var convert = await ProcessRunner.RunAsync(Path.Combine(Bin, "ffmpeg.exe"), AudioArguments(o, source, target), line, cancellation);
      if (convert.ExitCode != 0 || !File.Exists(target)) throw new IOException(Failure(convert));
      return target;
    } finally {
      CleanScratch(scratch);
    }
  }
  /// <summary>
  /// Answers false only when ffprobe exits cleanly and lists no audio stream; a failed or crashing
  /// probe counts as having audio so conversion can decide, while cancellation still propagates.
  /// </summary>
  async Task<bool> HasAudioAsync(string file, CancellationToken cancellation) {
    try {
      var probe = await ProcessRunner.RunAsync(Path.Combine(Bin, "ffprobe.exe"), ["-v", "error", "-select_streams", "a", "-show_entries", "stream=codec_type", "-of", "csv=p=0", file], null, cancellation);
      return probe.ExitCode != 0 || probe.Output.Any(l => l.Contains("audio", StringComparison.OrdinalIgnoreCase));
    } catch (OperationCanceledException) { throw; } catch { return true; }
  }
  /// <summary>
  /// Moves a file out of scratch, adding the suffix and then " (2)", " (3)" and so on until the
  /// name is free.
  /// </summary>
  static string MoveToFolder(string source, string folder, string suffix) {
    var name = Path.GetFileNameWithoutExtension(source) + suffix;
    var ext = Path.GetExtension(source);
    var target = Path.Combine(folder, name + ext);
    for (var n = 2; File.Exists(target);) target = Path.Combine(folder, name + $" ({n++})" + ext);
    File.Move(source, target);
    return target;
  }
  /// <summary>
  /// Cleanup errors are swallowed so they never hide the download's own result or exception.
  /// </summary>
  static void CleanScratch(string scratch) {
    try { if (Directory.Exists(scratch)) Directory.Delete(scratch, true); }
    catch (IOException) { } catch (UnauthorizedAccessException) { }
  }
  /// <summary>
  /// Dots stand in for colons because colons are not allowed in Windows file names; 3725 seconds
  /// gives "1.02.05", 65 gives "1.05".
  /// </summary>
  static string ClipName(double seconds) => TimeSpan.FromSeconds(Math.Round(seconds)).ToString(TimeSpan.FromSeconds(Math.Round(seconds)).TotalHours >= 1 ? @"h\.mm\.ss" : @"m\.ss");
  public static List<string> AudioArguments(DownloadOptions o, string source, string target) {
    var filters = new List<string>();
    var speed = o.Speed.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    // With pitch kept, atempo changes tempo only; otherwise the sample rate is relabelled and
    // resampled, so speed 1.5 gives "asetrate=48000*1.50" and the pitch rises with it.
    if (Math.Abs(o.Speed - 1) > 0.001) filters.Add(o.PreservePitch ? "atempo=" + speed : "aresample=48000,asetrate=48000*" + speed + ",aresample=48000");
    // Volume/bass/treble ride the same global audio filter chain as speed —
    // nothing to recalculate: one -af, in display order, for every format.
    if (o.Volume != 0) filters.Add($"volume={o.Volume}dB");
    if (o.Bass != 0) filters.Add($"bass=g={o.Bass}");
    if (o.Treble != 0) filters.Add($"treble=g={o.Treble}");
    // -vn drops any video or cover stream so only audio is encoded.
    var args = new List<string>() { "-hide_banner", "-nostdin", "-n", "-i", source, "-vn" };
    if (filters.Count > 0) args.AddRange(["-af", string.Join(',', filters)]);
    // Any MP3 quality other than the two listed, including the default "Best" setting, encodes at
    // 320k.
    if (o.Format == "MP3") args.AddRange(["-c:a", "libmp3lame", "-b:a", o.Quality switch { "128 kbps" => "128k", "192 kbps" => "192k", _ => "320k" }]);
    else args.AddRange(["-c:a", "flac"]);
    args.Add(target);
    return args;
  }
  public Task<ProcessResult> UpdateAsync(Action<string>? line, CancellationToken token) => ProcessRunner.RunAsync(Path.Combine(Bin, "yt-dlp.exe"), ["--ignore-config", "-U"], line, token);
  public async Task<string> VersionAsync(CancellationToken token) {
    if (!IsReady) return "";
    // Any failure, or no output, yields an empty string, the same value returned when components
    // are missing.
    try { return (await ProcessRunner.RunAsync(Path.Combine(Bin, "yt-dlp.exe"), ["--ignore-config", "--version"], null, token)).Output.FirstOrDefault()?.Trim() ?? ""; }
    catch { return ""; }
  }
  void EnsureComponents() { if (MissingComponents.Length > 0) throw new FileNotFoundException("Missing components: " + string.Join(", ", MissingComponents)); }
  /// <summary>
  /// Prefers the last stderr line containing "ERROR:" with that tag removed, then the last stderr
  /// line of any kind, then a generic message.
  /// </summary>
  static string Failure(ProcessResult result) => result.Errors.LastOrDefault(x => x.Contains("ERROR:", StringComparison.OrdinalIgnoreCase))?.Replace("ERROR: ", "") ?? result.Errors.LastOrDefault() ?? "The media could not be processed. See Settings for details.";
}
