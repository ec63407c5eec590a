/*
 * Records for one download's settings and for a fetched item's title, creator and length, with the
 * length formatted for display.
 */
namespace PandaDownloader.Services;

public sealed record DownloadOptions(string Format, string Quality, string Folder, double Speed, bool PreservePitch, int Volume, int Bass, int Treble, bool Subtitles, double? Start, double? End);

public sealed record MediaInfo(string Title, string Creator, int Duration) {
  /// <summary>
  /// Zero or less gives empty text; 125 seconds gives 2:05 and 3725 gives 1:02:05, because hours
  /// show only from 3600 up.
  /// </summary>
  public string DurationText => Duration <= 0 ? "" : TimeSpan.FromSeconds(Duration).ToString(Duration >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
}
