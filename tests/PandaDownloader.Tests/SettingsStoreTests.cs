/*
 * Checks that SettingsStore round-trips values through settings.json in a temporary folder. It
 * also checks that out-of-range loaded values are clamped, that a malformed licence key is
 * replaced, and that history is trimmed to the newest 300 entries. Each check writes with Save and
 * reads back with a new store.
 */
using PandaDownloader.Services;

namespace PandaDownloader.Tests;

public sealed class SettingsStoreTests : IDisposable {
  readonly string folder = Directory.CreateTempSubdirectory("panda-settings").FullName;

  [Fact]
  public void SavedValuesComeBack() {
    var store = new SettingsStore(folder);
    store.Data.Format = "FLAC"; store.Data.Speed = 1.5; store.Data.Bass = 4; store.Data.DownloadFolder = "/music";
    store.Data.History.Add(new("/music/a.flac", "FLAC", "11-12-2026 09:00"));
    store.Save();
    var again = new SettingsStore(folder).Data;
    Assert.Equal(("FLAC", 1.5, 4, "/music"), (again.Format, again.Speed, again.Bass, again.DownloadFolder));
    Assert.Equal("a.flac", Assert.Single(again.History).FileName);
    // The count is expected to be 1 after a single saved history entry.
    Assert.Equal(1, again.TotalDownloads);
  }

  [Fact]
  public void OutOfRangeValuesAreClamped() {
    // Speed is expected to clamp to 2.0, volume to -12, and bass and treble to 12. A blank folder
    // falls back to the default.
    File.WriteAllText(Path.Combine(folder, "settings.json"), """{"Speed": 9, "Volume": -40, "Bass": 13, "Treble": 30, "DownloadFolder": " "}""");
    var data = new SettingsStore(folder).Data;
    Assert.Equal((2.0, -12, 12, 12), (data.Speed, data.Volume, data.Bass, data.Treble));
    Assert.Equal(new AppSettings().DownloadFolder, data.DownloadFolder);
  }

  [Fact]
  public void InvalidLicenceKeyIsReplacedOnceAndKept() {
    File.WriteAllText(Path.Combine(folder, "settings.json"), """{"LicenseKey": "not-a-key"}""");
    var store = new SettingsStore(folder);
    // The replacement key is four dash-separated groups of five uppercase letters or digits.
    // Saving keeps it on later loads.
    Assert.Matches("^[A-Z0-9]{5}(-[A-Z0-9]{5}){3}$", store.Data.LicenseKey);
    store.Save();
    Assert.Equal(store.Data.LicenseKey, new SettingsStore(folder).Data.LicenseKey);
  }

  [Fact]
  public void HistoryKeepsTheLast300() {
    var store = new SettingsStore(folder);
    // Five entries too many, so the oldest, 0 to 4, are dropped and 5.mp3 comes first.
    for (var i = 0; i < 305; i++) store.Data.History.Add(new($"/music/{i}.mp3", "MP3", ""));
    store.Save();
    var history = new SettingsStore(folder).Data.History;
    Assert.Equal(300, history.Count);
    Assert.Equal("5.mp3", history[0].FileName);
  }

  public void Dispose() => Directory.Delete(folder, true);
}
