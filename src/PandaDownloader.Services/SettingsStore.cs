/*
 * Loads, repairs and saves the user's settings as one JSON file. The constructor reads
 * settings.json, falls back to defaults when it is missing or unreadable, may import a licence key
 * and folder from older settings folders, and then forces each value into its allowed range. Save
 * writes a temporary file and swaps it in.
 */
using System.Text.Json;

namespace PandaDownloader.Services;
/// <summary>
/// FileName and Folder are derived from the stored path each time they are read.
/// </summary>
public sealed record HistoryEntry(string Path, string Format, string Date) { public string FileName => System.IO.Path.GetFileName(Path); public string Folder => System.IO.Path.GetDirectoryName(Path) ?? ""; }
public sealed class AppSettings {
  public string DownloadFolder { get; set; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Panda Downloader");
  public string Format { get; set; } = "MP3"; public string AudioQuality { get; set; } = "Best (320kbps)"; public string Resolution { get; set; } = "1080p";
  public bool Subtitles { get; set; } public bool DarkMode { get; set; } = true; public string LicenseKey { get; set; } = "";
  public bool AutoStart { get; set; } public bool OpenFolderWhenDone { get; set; } public bool TrimEnabled { get; set; }
  public string TrimStart { get; set; } = ""; public string TrimEnd { get; set; } = "";
  public double Speed { get; set; } = 1; public bool PreservePitch { get; set; } = true;
  public int Volume { get; set; } public int Bass { get; set; } public int Treble { get; set; } public int TotalDownloads { get; set; }
  public List<HistoryEntry> History { get; set; } = [];
}
public sealed class SettingsStore {
  public static string DefaultFolder => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cydevan", "PandaDownloaderVS");
  public string Folder { get; } public AppSettings Data { get; }
  public SettingsStore(string? folder = null) {
    Folder = folder ?? DefaultFolder;
    // Any read or parse failure, or a JSON null, yields default settings rather than an exception.
    try { Data = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(System.IO.Path.Combine(Folder, "settings.json"))) ?? new(); } catch { Data = new(); }
    // Importing old settings happens only for the default location, so a store given a custom
    // folder never reads other folders.
    if (folder == null && string.IsNullOrWhiteSpace(Data.LicenseKey)) Migrate();
    // A key that does not match four dash-separated groups of five uppercase letters or digits is
    // replaced by a random one of that shape.
    if (!System.Text.RegularExpressions.Regex.IsMatch(Data.LicenseKey ?? "", "^[A-Z0-9]{5}(-[A-Z0-9]{5}){3}$"))
      Data.LicenseKey = string.Join("-", Enumerable.Range(0, 4).Select(_ => new string(Enumerable.Range(0, 5).Select(_ => "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"[System.Security.Cryptography.RandomNumberGenerator.GetInt32(36)]).ToArray())));
    // Speed stays within 0.5–2, with NaN or infinity reset to 1; the tone values stay within ±12
    // dB.
    Data.Speed = double.IsFinite(Data.Speed) ? Math.Clamp(Data.Speed, 0.5, 2) : 1;
    Data.Volume = Math.Clamp(Data.Volume, -12, 12); Data.Bass = Math.Clamp(Data.Bass, -12, 12); Data.Treble = Math.Clamp(Data.Treble, -12, 12);
    Data.History ??= [];
    // The lifetime counter is never allowed to be lower than the number of history entries kept.
    if (Data.TotalDownloads < Data.History.Count) Data.TotalDownloads = Data.History.Count;
    if (string.IsNullOrWhiteSpace(Data.DownloadFolder)) Data.DownloadFolder = new AppSettings().DownloadFolder;
  }
  /// <summary>
  /// Tries the older folders in order and stops at the first one that yields a non-empty key;
  /// unreadable files are skipped, and a later folder may overwrite the download folder set by an
  /// earlier one.
  /// </summary>
  void Migrate() { foreach (var old in new[] { "PandaDownloader9", "PandaDownloader" }) try { using var document = JsonDocument.Parse(File.ReadAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cydevan", old, "settings.json"))); var root = document.RootElement; if (root.TryGetProperty("license_key", out var key)) Data.LicenseKey = key.GetString() ?? ""; if (root.TryGetProperty("folder", out var folder)) Data.DownloadFolder = folder.GetString() ?? Data.DownloadFolder; else if (root.TryGetProperty("download_folder", out folder)) Data.DownloadFolder = folder.GetString() ?? Data.DownloadFolder; if (!string.IsNullOrEmpty(Data.LicenseKey)) break; } catch { } }
  /// <summary>
  /// History is cut to its last 300 entries; writing settings.tmp and then moving it over
  /// settings.json means an interrupted write leaves the previous file in place.
  /// </summary>
  public void Save() { Directory.CreateDirectory(Folder); Data.History = [.. Data.History.TakeLast(300)]; var target = System.IO.Path.Combine(Folder, "settings.json"); var temp = System.IO.Path.Combine(Folder, "settings.tmp"); File.WriteAllText(temp, JsonSerializer.Serialize(Data, new JsonSerializerOptions { WriteIndented = true })); File.Move(temp, target, true); }
}
