/*
 * Holds the display state of one queued download for binding: URL, options, title, status text,
 * speed, ETA, progress, result path and a JobState. Each settable property stores through Set, and
 * the Progress, ResultPath and State setters also re-announce the read-only properties computed
 * from their fields, since those have no setters of their own to raise notifications.
 */
using PandaDownloader.Services;

namespace PandaDownloader.ViewModels;

public sealed class DownloadJob : ObservableObject
{
    public DownloadJob(string url, DownloadOptions options, string? title = null)
    {
        Url = url;
        Options = options;
        // Without a supplied title the URL is shown until a real title is assigned.
        this.title = title ?? url;
    }

    public string Url { get; }
    public DownloadOptions Options { get; }
    public DateTime Added { get; } = DateTime.Now;

    private string title;
    public string Title { get => title; set => Set(ref title, value); }

    private string status = "Waiting";
    public string Status { get => status; set => Set(ref status, value); }

    private string detail = "Ready when the current download finishes.";
    public string Detail { get => detail; set => Set(ref detail, value); }

    private string speed = "";
    public string Speed { get => speed; set => Set(ref speed, value); }

    private string eta = "";
    public string Eta { get => eta; set => Set(ref eta, value); }

    private double progress;

    public double Progress
    {
        get => progress;
        set
        {
            // Input is clamped to 0–100 before storing, so 120 becomes 100 and -5 becomes 0; the
            // dependent properties are re-announced only when the stored value actually changed.
            if (Set(ref progress, Math.Clamp(value, 0, 100)))
            {
                OnPropertyChanged(nameof(ProgressText));
                OnPropertyChanged(nameof(IsIndeterminate));
            }
        }
    }

    private string? resultPath;

    public string? ResultPath
    {
        get => resultPath;
        set
        {
            Set(ref resultPath, value);
            // HasResult is announced on every assignment, even when Set reports no change.
            OnPropertyChanged(nameof(HasResult));
        }
    }

    public bool HasResult => !string.IsNullOrEmpty(resultPath);

    private JobState state = JobState.Waiting;

    public JobState State
    {
        get => state;
        set
        {
            // Returning early skips all the derived notifications when the state is unchanged.
            if (!Set(ref state, value)) return;
            OnPropertyChanged(nameof(IsWaiting));
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(IsFinished));
            OnPropertyChanged(nameof(IsCompleted));
            OnPropertyChanged(nameof(IsFailed));
            OnPropertyChanged(nameof(StateLabel));
            OnPropertyChanged(nameof(IsIndeterminate));
        }
    }

    public bool IsWaiting => state == JobState.Waiting;
    public bool IsRunning => state == JobState.Running;
    public bool IsCompleted => state == JobState.Completed;
    /// <summary>
    /// Cancelled counts as failed here, so both show the same failure styling.
    /// </summary>
    public bool IsFailed => state is JobState.Failed or JobState.Cancelled;
    public bool IsFinished => state is JobState.Completed or JobState.Failed or JobState.Cancelled;

    /// <summary>True while downloading before the first progress tick.</summary>
    public bool IsIndeterminate => state == JobState.Running && progress <= 0;

    /// <summary>
    /// Every state not listed, Cancelled included, falls through to "CANCELLED".
    /// </summary>
    public string StateLabel => state switch
    {
        JobState.Waiting => "WAITING",
        JobState.Running => "DOWNLOADING",
        JobState.Completed => "DONE",
        JobState.Failed => "FAILED",
        _ => "CANCELLED",
    };

    public string Format => Options.Format;
    /// <summary>
    /// FLAC shows "Lossless" in place of the chosen quality setting.
    /// </summary>
    public string QualityLabel => Options.Format == "FLAC" ? "Lossless" : Options.Quality;
    /// <summary>
    /// Rounds to a whole number, so 42.6 displays as "43%".
    /// </summary>
    public string ProgressText => $"{progress:0}%";
}
