/*
 * Backs the main window of a media downloader. It holds the user's choices as bindable properties,
 * turns pasted links into queued download jobs and runs those jobs one at a time through the
 * download engine. Choices are read from the settings store once, in the constructor, and each
 * setter that changes a persisted choice writes all of them back through Save. A fetch reads one
 * link's details for a preview. Enqueue captures the current options into jobs, and RunQueueAsync
 * drains the waiting jobs in order, feeding the engine's output lines through HandleLine into job
 * progress and the log. Finished files are appended to the stored history, which RefreshHistory
 * mirrors newest-first into a filtered list, and separate token sources let the user cancel the
 * running download, a fetch or an engine update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PandaDownloader.Services;

namespace PandaDownloader.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Exposed to the UI through the Version property.
    /// </summary>
    public const string AppVersion = "11.0.0";

    /// <summary>
    /// The allowed format names. SelectedFormat rejects any other value, and the constructor falls
    /// back to MP3 when the stored format is not in this list.
    /// </summary>
    public static readonly string[] Formats = ["MP3", "MP4", "FLAC"];
    /// <summary>
    /// Bitrate labels offered for the audio formats. Entry 0 is the fallback when the stored value
    /// is unknown.
    /// </summary>
    public static readonly string[] Bitrates = ["Best (320kbps)", "192 kbps", "128 kbps"];
    /// <summary>
    /// Resolution labels offered for MP4. The constructor falls back to 1080p when the stored value
    /// is not listed.
    /// </summary>
    public static readonly string[] Resolutions = ["720p", "1080p", "1440p", "4K", "Best available"];
    /// <summary>
    /// Page names accepted by NavigateCommand. PageTitle maps each one to its heading.
    /// </summary>
    public static readonly string[] Pages = ["Home", "Download", "Downloads", "History", "Audio studio", "Settings", "Support", "License"];

    /// <summary>
    /// The source of persisted settings and history. Save copies the view model's fields into
    /// store.Data and then persists it.
    /// </summary>
    private readonly SettingsStore store;
    private readonly DownloadEngine engine;
    /// <summary>
    /// All engine output callbacks are marshalled through this dispatcher before they touch bound
    /// properties or the log.
    /// </summary>
    private readonly Dispatcher dispatcher;

    /// <summary>
    /// Non-null only while a job is running. RunQueueAsync creates a new one for each job, so
    /// cancelling stops the current job only.
    /// </summary>
    private CancellationTokenSource? downloadCancellation;
    /// <summary>
    /// Also serves as the "fetch in progress" guard: FetchMetadataAsync returns at once while it is
    /// set.
    /// </summary>
    private CancellationTokenSource? metadataCancellation;
    private CancellationTokenSource? updateCancellation;
    /// <summary>
    /// The link and title from the last successful fetch. Enqueue reuses the title for a job whose
    /// URL matches, and ResetPreview clears both.
    /// </summary>
    private string? fetchedUrl;
    private string? fetchedTitle;
    /// <summary>
    /// A SHA-256 hex digest of the last contact form contents. It decides whether a send reuses
    /// contactRequestId or gets a new one.
    /// </summary>
    private string? contactFingerprint;
    private string? contactRequestId;

    /// <summary>
    /// The engine and dispatcher are optional so that callers can supply their own. Otherwise a new
    /// engine is built and the application's dispatcher is used.
    /// </summary>
    public MainViewModel(SettingsStore store, DownloadEngine? engine = null, Dispatcher? dispatcher = null)
    {
        this.store = store;
        this.engine = engine ?? new DownloadEngine();
        // Application.Current can be null when no WPF application is running, and then the
        // dispatcher of the constructing thread is used.
        this.dispatcher = dispatcher ?? Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        // Fields are assigned directly rather than through the setters, so loading raises no
        // change notifications and triggers no Save during construction.
        var s = store.Data;
        // Stored choices are checked against the offered lists. For example, a stored format of
        // "WAV" becomes MP3 and an unknown resolution becomes 1080p.
        selectedFormat = Formats.Contains(s.Format) ? s.Format : "MP3";
        audioQuality = Bitrates.Contains(s.AudioQuality) ? s.AudioQuality : Bitrates[0];
        resolution = Resolutions.Contains(s.Resolution) ? s.Resolution : "1080p";
        subtitles = s.Subtitles;
        autoStart = s.AutoStart;
        openFolderWhenDone = s.OpenFolderWhenDone;
        darkMode = s.DarkMode;
        trimEnabled = s.TrimEnabled;
        trimStart = s.TrimStart;
        trimEnd = s.TrimEnd;
        speed = s.Speed;
        preservePitch = s.PreservePitch;
        volume = s.Volume;
        bass = s.Bass;
        treble = s.Treble;
        downloadFolder = s.DownloadFolder;
        licenseKey = s.LicenseKey;

        // The toast hides itself on the first tick after Notify restarts the timer, so it stays up
        // for five seconds. The timer field is initialised before this body runs.
        toastTimer.Tick += (_, _) => { ToastVisible = false; toastTimer.Stop(); };

        // Adding or removing jobs refreshes the counters. A job changing state does not raise
        // CollectionChanged, so RunQueueAsync calls RefreshCounts itself.
        Jobs.CollectionChanged += (_, _) => RefreshCounts();

        // A null parameter goes to Home. Other strings are taken as given, and PageTitle shows an
        // unknown name unchanged.
        NavigateCommand = new RelayCommand(p => CurrentPage = p?.ToString() ?? "Home");
        SelectFormatCommand = new RelayCommand(p => SelectedFormat = p?.ToString() ?? "MP3");
        // Disabled while a fetch runs. The IsFetching setter calls Refresh so the button's enabled
        // state follows.
        FetchCommand = new RelayCommand(async () => await FetchMetadataAsync(), () => !IsFetching);
        // Disabled during an engine update. Enqueue checks isUpdating again because it is also
        // reached from a fetch.
        StartCommand = new RelayCommand(Enqueue, () => !IsUpdating);
        PasteCommand = new RelayCommand(() =>
        {
            // Clipboard failures are ignored, so a paste that cannot read the clipboard does
            // nothing.
            try { if (Clipboard.ContainsText()) Url = Clipboard.GetText().Trim(); } catch { }
        });
        ClearUrlCommand = new RelayCommand(() => { Url = ""; ResetPreview(); });
        // Cancels only the running job's token. The RunQueueAsync loop then marks that job
        // Cancelled and moves on to the next waiting one.
        CancelCurrentCommand = new RelayCommand(() => downloadCancellation?.Cancel(), () => IsDownloading);
        ClearWaitingCommand = new RelayCommand(() =>
        {
            // ToList takes a snapshot first, because removing from the collection while
            // enumerating it would throw.
            foreach (var j in Jobs.Where(j => j.IsWaiting).ToList()) Jobs.Remove(j);
        });
        ClearFinishedCommand = new RelayCommand(() =>
        {
            foreach (var j in Jobs.Where(j => j.IsFinished).ToList()) Jobs.Remove(j);
        });
        // A running job is not removed. Its download is cancelled instead and the job stays in the
        // list as Cancelled, while jobs in any other state are removed straight away.
        RemoveJobCommand = new RelayCommand(o =>
        {
            if (o is not DownloadJob job) return;
            if (job.IsRunning) downloadCancellation?.Cancel();
            else Jobs.Remove(job);
        });
        OpenJobCommand = new RelayCommand(o =>
        {
            // Opens the containing folder with the finished file selected. It is ignored for jobs
            // that have no ResultPath yet.
            if (o is DownloadJob job && job.ResultPath is { } path) OpenPath(Path.GetDirectoryName(path)!, path);
        });
        OpenHistoryCommand = new RelayCommand(o =>
        {
            if (o is HistoryEntry h) OpenPath(h.Folder, h.Path);
        });
        PlayHistoryCommand = new RelayCommand(o =>
        {
            if (o is HistoryEntry h) PlayFile(h.Path);
        });
        ClearHistoryCommand = new RelayCommand(() =>
        {
            if (History.Count == 0) return;
            // When Confirm is not set, Invoke yields null, and null == false is false, so the
            // history is cleared without asking. Only an explicit "no" cancels.
            if (Confirm?.Invoke("Clear the download history? Your files stay on disk.", "Clear history") == false) return;
            store.Data.History.Clear();
            RefreshHistory();
            Save();
        });
        ChooseFolderCommand = new RelayCommand(ChooseFolder);
        OpenFolderCommand = new RelayCommand(OpenFolder);
        // Disabled while downloading or already updating. The IsDownloading and IsUpdating setters
        // both refresh it.
        UpdateEngineCommand = new RelayCommand(async () => await UpdateEngineAsync(), () => !IsUpdating && !IsDownloading);
        PresetCommand = new RelayCommand(o => SetPreset(o?.ToString() ?? "Flat"));
        ResetAudioCommand = new RelayCommand(() =>
        {
            Speed = 1.0;
            PreservePitch = true;
            SetPreset("Flat");
        });
        // SendContactAsync also returns early when isSending is set, which guards against a second
        // send started before the button refreshes.
        SendSupportCommand = new RelayCommand(async () => await SendContactAsync(), () => !IsSending);
        CopyKeyCommand = new RelayCommand(() =>
        {
            try { Clipboard.SetText(LicenseKey); Notify("License key copied to clipboard."); } catch { }
        });
        ClearLogCommand = new RelayCommand(() => { logLines.Clear(); Log = ""; });

        // Fills the bound history list, the engine status text and the clip summary from the
        // loaded values. The version lookup runs without being awaited and updates EngineVersion
        // later.
        RefreshHistory();
        RefreshEngineStatus();
        RefreshClip();
        _ = LoadEngineVersionAsync();
    }

    /// <summary>
    /// Set by the view. It receives the folder to start in and returns the chosen path, or null or
    /// blank to leave the folder unchanged.
    /// </summary>
    public Func<string, string?>? FolderPicker { get; set; }

    /// <summary>
    /// Set by the view. It takes a message and a title and returns whether the user agreed.
    /// </summary>
    public Func<string, string, bool>? Confirm { get; set; }

    public SettingsStore Store => store;
    public DownloadEngine Engine => engine;

    #region Navigation & preview

    private string currentPage = "Home";
    public string CurrentPage
    {
        get => currentPage;
        set { if (Set(ref currentPage, value)) OnPropertyChanged(nameof(PageTitle)); }
    }

    /// <summary>
    /// Only "Download" gets a heading that differs from its page name.
    /// </summary>
    public string PageTitle => currentPage switch
    {
        "Home" => "Home",
        "Download" => "New download",
        "Downloads" => "Downloads",
        "History" => "History",
        "Audio studio" => "Audio studio",
        "Settings" => "Settings",
        "Support" => "Support",
        "License" => "License",
        _ => currentPage
    };

    public RelayCommand NavigateCommand { get; }

    private string url = "";
    public string Url
    {
        get => url;
        set
        {
            // Set returns false for an unchanged value, so the notifications and the preview reset
            // below run only on a real change.
            if (Set(ref url, value))
            {
                OnPropertyChanged(nameof(HasUrl));
                // Clearing the link also discards the fetched preview, so a stale title is never
                // attached to a later URL.
                if (string.IsNullOrWhiteSpace(value)) ResetPreview();
            }
        }
    }
    public bool HasUrl => !string.IsNullOrWhiteSpace(url);

    private string previewTitle = "Paste a link to get started.";
    public string PreviewTitle { get => previewTitle; set => Set(ref previewTitle, value); }

    private string previewDetail = "YouTube, TikTok, SoundCloud and many more sites are supported.";
    public string PreviewDetail { get => previewDetail; set => Set(ref previewDetail, value); }

    private bool previewReady;
    public bool PreviewReady { get => previewReady; set => Set(ref previewReady, value); }

    /// <summary>
    /// Returns the preview panel to its placeholder texts and forgets the fetched link and title.
    /// </summary>
    private void ResetPreview()
    {
        fetchedUrl = fetchedTitle = null;
        PreviewReady = false;
        PreviewTitle = "Paste a link to get started.";
        PreviewDetail = "YouTube, TikTok, SoundCloud and many more sites are supported.";
    }

    private string selectedFormat = "MP3";
    public string SelectedFormat
    {
        get => selectedFormat;
        set
        {
            // Contains is checked first, so a value outside Formats is never stored. Nothing is
            // notified or saved when the value is rejected or unchanged.
            if (!Formats.Contains(value) || !Set(ref selectedFormat, value)) return;
            OnPropertyChanged(nameof(IsMp3));
            OnPropertyChanged(nameof(IsMp4));
            OnPropertyChanged(nameof(IsFlac));
            OnPropertyChanged(nameof(IsAudio));
            OnPropertyChanged(nameof(FormatHint));
            Save();
        }
    }

    public bool IsMp3 => selectedFormat == "MP3";
    public bool IsMp4 => selectedFormat == "MP4";
    public bool IsFlac => selectedFormat == "FLAC";
    /// <summary>
    /// True for both MP3 and FLAC.
    /// </summary>
    public bool IsAudio => selectedFormat != "MP4";

    public string FormatHint => selectedFormat switch
    {
        "MP3" => "Audio only · plays everywhere · small files",
        "MP4" => "Video with sound · choose the resolution below",
        _ => "Lossless audio · best quality · larger files"
    };

    public RelayCommand SelectFormatCommand { get; }

    /// <summary>
    /// Only used for audio formats. CaptureOptions sends Resolution instead when the format is MP4.
    /// </summary>
    private string audioQuality;
    public string AudioQuality { get => audioQuality; set { if (Set(ref audioQuality, value)) Save(); } }

    private string resolution;
    public string Resolution { get => resolution; set { if (Set(ref resolution, value)) Save(); } }

    public IReadOnlyList<string> BitrateChoices => Bitrates;
    public IReadOnlyList<string> ResolutionChoices => Resolutions;

    private bool subtitles;
    public bool Subtitles { get => subtitles; set { if (Set(ref subtitles, value)) Save(); } }

    private bool autoStart;
    public bool AutoStart { get => autoStart; set { if (Set(ref autoStart, value)) Save(); } }

    private bool openFolderWhenDone;
    public bool OpenFolderWhenDone { get => openFolderWhenDone; set { if (Set(ref openFolderWhenDone, value)) Save(); } }

    private bool darkMode;
    public bool DarkMode { get => darkMode; set { if (Set(ref darkMode, value)) Save(); } }

    private bool trimEnabled;
    /// <summary>
    /// Each of the three trim setters recomputes the clip summary before saving, so the validation
    /// text follows every keystroke.
    /// </summary>
    public bool TrimEnabled { get => trimEnabled; set { if (Set(ref trimEnabled, value)) { RefreshClip(); Save(); } } }

    private string trimStart = "";
    public string TrimStart { get => trimStart; set { if (Set(ref trimStart, value)) { RefreshClip(); Save(); } } }

    private string trimEnd = "";
    public string TrimEnd { get => trimEnd; set { if (Set(ref trimEnd, value)) { RefreshClip(); Save(); } } }

    private string clipSummary = "";
    public string ClipSummary { get => clipSummary; private set => Set(ref clipSummary, value); }

    private bool clipValid = true;
    public bool ClipValid { get => clipValid; private set => Set(ref clipValid, value); }

    /// <summary>
    /// Validates the trim fields for display only and sets ClipSummary and ClipValid. The options
    /// actually sent come from CaptureOptions.
    /// </summary>
    private void RefreshClip()
    {
        if (!trimEnabled) { ClipSummary = ""; ClipValid = true; return; }
        try
        {
            // A blank start means the beginning (0 seconds), and a blank end means the end of the
            // media (null).
            var start = string.IsNullOrWhiteSpace(trimStart) ? 0 : DownloadEngine.ParseTime(trimStart);
            double? end = string.IsNullOrWhiteSpace(trimEnd) ? null : DownloadEngine.ParseTime(trimEnd);
            // An end at or before the start is flagged as invalid. For example, a start of 90
            // seconds with an end of 30 seconds is rejected.
            if (end is not null && end <= start) { ClipSummary = "The end time must be after the start time."; ClipValid = false; return; }
            // Trim is switched on but nothing would be cut. This still counts as valid, and the
            // summary tells the user so.
            if (start == 0 && end is null) { ClipSummary = "Enter a start and/or end time, or switch the clip off to keep the whole video."; ClipValid = true; return; }

            ClipValid = true;
            // Example: a start of 30 seconds and an end of 90 seconds give "Clip from 0:30 to 1:30
            // · 1:00 long".
            ClipSummary = end is null
                ? $"Clip from {Clock(start)} to the end of the video."
                : $"Clip from {Clock(start)} to {Clock(end.Value)}  ·  {Clock(end.Value - start)} long.";
        }
        catch (FormatException ex)
        {
            ClipSummary = ex.Message;
            ClipValid = false;
        }
    }

    /// <summary>
    /// Rounds to whole seconds and then formats. For example, 95.4 becomes "1:35", and 3725 becomes
    /// "1:02:05" because it reaches an hour.
    /// </summary>
    private static string Clock(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Round(seconds));
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    }

    private bool isFetching;
    public bool IsFetching
    {
        get => isFetching;
        private set
        {
            // Refreshes FetchCommand's enabled state and the combined IsBusy flag whenever a fetch
            // starts or ends.
            if (Set(ref isFetching, value)) { FetchCommand.Refresh(); OnPropertyChanged(nameof(IsBusy)); }
        }
    }

    public RelayCommand FetchCommand { get; }
    public RelayCommand StartCommand { get; }
    public RelayCommand PasteCommand { get; }
    public RelayCommand ClearUrlCommand { get; }

    private double speed = 1.0;
    public double Speed
    {
        get => speed;
        set
        {
            // Clamped to 0.5–2.0 and rounded to two decimals, so 0.3 is stored as 0.5 and 1.257 as
            // 1.26.
            var clamped = Math.Round(Math.Clamp(value, 0.5, 2.0), 2);
            if (Set(ref speed, clamped)) { OnPropertyChanged(nameof(SpeedText)); Save(); }
        }
    }
    public string SpeedText => $"{speed:0.00}x";

    private bool preservePitch;
    public bool PreservePitch { get => preservePitch; set { if (Set(ref preservePitch, value)) Save(); } }

    private int volume;
    /// <summary>
    /// Volume, Bass and Treble all clamp to ±12 dB before storing. For example, setting 20 stores
    /// 12.
    /// </summary>
    public int Volume { get => volume; set { var v = Math.Clamp(value, -12, 12); if (Set(ref volume, v)) { OnPropertyChanged(nameof(VolumeText)); Save(); } } }

    private int bass;
    public int Bass { get => bass; set { var v = Math.Clamp(value, -12, 12); if (Set(ref bass, v)) { OnPropertyChanged(nameof(BassText)); Save(); } } }

    private int treble;
    public int Treble { get => treble; set { var v = Math.Clamp(value, -12, 12); if (Set(ref treble, v)) { OnPropertyChanged(nameof(TrebleText)); Save(); } } }

    public string VolumeText => Db(volume);
    public string BassText => Db(bass);
    public string TrebleText => Db(treble);
    /// <summary>
    /// Zero is handled separately because the two-section format would print zero with the positive
    /// section, giving "+0 dB". Otherwise 3 becomes "+3 dB" and -4 becomes "-4 dB".
    /// </summary>
    private static string Db(int v) => v == 0 ? "0 dB" : $"{v:+0;-0} dB";

    public RelayCommand PresetCommand { get; }
    public RelayCommand ResetAudioCommand { get; }

    /// <summary>
    /// Unknown preset names, including "Flat", reset all three gains to 0.
    /// </summary>
    private void SetPreset(string name)
    {
        (int vol, int b, int t) = name switch
        {
            "Bass Boost" => (0, 6, 0),
            "Vocal" => (0, -3, 3),
            "Podcast" => (3, -2, 2),
            _ => (0, 0, 0)
        };
        // The values go through the setters, so each one is clamped, notified and saved. One
        // preset can therefore save up to three times.
        Volume = vol;
        Bass = b;
        Treble = t;
    }

    #endregion

    #region Download folder

    /// <summary>
    /// This is the folder that CaptureOptions puts into every new job's options.
    /// </summary>
    private string downloadFolder;
    public string DownloadFolder
    {
        get => downloadFolder;
        set
        {
            if (Set(ref downloadFolder, value))
            {
                // This writes straight into the store as well, although the Save call below copies
                // downloadFolder again with all the other settings.
                store.Data.DownloadFolder = value;
                Save();
            }
        }
    }

    public RelayCommand ChooseFolderCommand { get; }
    public RelayCommand OpenFolderCommand { get; }

    private void ChooseFolder()
    {
        // The picker starts in the current download folder if it exists, or in the user's profile
        // folder otherwise. Without a FolderPicker nothing happens.
        var picked = FolderPicker?.Invoke(Directory.Exists(downloadFolder) ? downloadFolder : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        if (!string.IsNullOrWhiteSpace(picked)) DownloadFolder = picked;
    }

    private void OpenFolder()
    {
        try
        {
            // The folder is created first, so opening a download folder that has not been created
            // yet still works.
            Directory.CreateDirectory(downloadFolder);
            OpenPath(downloadFolder);
        }
        catch (Exception ex) { Notify(ex.Message); }
    }

    private void OpenPath(string folder, string? select = null)
    {
        try
        {
            if (!Directory.Exists(folder)) { Notify("This folder no longer exists."); return; }
            // When a file is given and exists, Explorer is opened with that file selected.
            // Otherwise the folder itself is shell-opened. Any failure becomes a toast.
            if (select is not null && File.Exists(select))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{select}\"") { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex) { Notify(ex.Message); }
    }

    /// <summary>
    /// Opens the file with its associated application through the shell. A missing file or a launch
    /// error is reported as a toast.
    /// </summary>
    private void PlayFile(string path)
    {
        try
        {
            if (!File.Exists(path)) { Notify("This file no longer exists."); return; }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { Notify(ex.Message); }
    }

    #endregion

    #region Download queue

    /// <summary>
    /// The visible queue. Waiting jobs are taken in list order by RunQueueAsync, and finished jobs
    /// stay listed until they are cleared.
    /// </summary>
    public ObservableCollection<DownloadJob> Jobs { get; } = new();

    private bool isDownloading;
    public bool IsDownloading
    {
        get => isDownloading;
        private set
        {
            // Starting or ending the queue changes which commands are allowed and which hero texts
            // are shown, so all of them are refreshed together.
            if (Set(ref isDownloading, value))
            {
                CancelCurrentCommand.Refresh();
                UpdateEngineCommand.Refresh();
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(HeroTitle));
                OnPropertyChanged(nameof(HeroSubtitle));
            }
        }
    }

    /// <summary>
    /// True while any one of download, fetch or engine update is in progress.
    /// </summary>
    public bool IsBusy => isDownloading || isFetching || isUpdating;

    private DownloadJob? activeJob;
    public DownloadJob? ActiveJob
    {
        get => activeJob;
        private set { if (Set(ref activeJob, value)) OnPropertyChanged(nameof(HasActiveJob)); }
    }
    public bool HasActiveJob => activeJob is not null;

    private int waitingCount;
    public int WaitingCount { get => waitingCount; private set => Set(ref waitingCount, value); }

    private int finishedCount;
    public int FinishedCount { get => finishedCount; private set => Set(ref finishedCount, value); }

    public bool QueueEmpty => Jobs.Count == 0;

    public RelayCommand CancelCurrentCommand { get; }
    public RelayCommand ClearWaitingCommand { get; }
    public RelayCommand ClearFinishedCommand { get; }
    public RelayCommand RemoveJobCommand { get; }
    public RelayCommand OpenJobCommand { get; }

    /// <summary>
    /// Recounts from the jobs' states, because state changes inside a job do not reach the
    /// collection's change event.
    /// </summary>
    private void RefreshCounts()
    {
        WaitingCount = Jobs.Count(j => j.IsWaiting);
        FinishedCount = Jobs.Count(j => j.IsFinished);
        OnPropertyChanged(nameof(QueueEmpty));
        OnPropertyChanged(nameof(QueueSummary));
        OnPropertyChanged(nameof(QueueBadge));
    }

    /// <summary>
    /// The running count is computed on each read, while the waiting and finished counts come from
    /// the last RefreshCounts.
    /// </summary>
    public string QueueSummary
    {
        get
        {
            if (Jobs.Count == 0) return "No downloads yet";
            return $"{Jobs.Count(j => j.IsRunning)} active · {WaitingCount} waiting · {FinishedCount} finished";
        }
    }

    public string QueueBadge
    {
        get
        {
            // Counts running plus waiting jobs. The badge is empty rather than "0" when there are
            // none.
            var active = Jobs.Count(j => j.IsRunning || j.IsWaiting);
            return active <= 0 ? "" : active.ToString();
        }
    }

    /// <summary>
    /// Splits the link box on whitespace and commas. For example, "a, b" followed by a newline and
    /// "c" gives three links, and blank pieces are dropped.
    /// </summary>
    private string[] Urls() => Regex.Split(url.Trim(), @"[\s,]+")
        .Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();

    public DownloadOptions CaptureOptions()
    {
        // A clip is only applied to MP4 with trim switched on. For audio formats both clip values
        // stay null whatever the trim fields hold.
        double? clipStart = selectedFormat == "MP4" && trimEnabled && !string.IsNullOrWhiteSpace(trimStart)
            ? DownloadEngine.ParseTime(trimStart) : null;
        // An end time given without a start time makes the clip start at 0.
        if (selectedFormat == "MP4" && trimEnabled && clipStart is null && !string.IsNullOrWhiteSpace(trimEnd))
            clipStart = 0;
        // The end is only read once a start exists, so a clip start of null always means no clip
        // at all.
        double? clipEnd = clipStart is not null && !string.IsNullOrWhiteSpace(trimEnd)
            ? DownloadEngine.ParseTime(trimEnd) : null;
        // ParseTime errors and this check both throw. Enqueue catches them and shows the message,
        // and no job is added.
        if (clipEnd is { } end && clipStart is { } start && end <= start)
            throw new FormatException("The end time must be after the start time.");

        // The second value is the resolution label for MP4 and the bitrate label for the audio
        // formats.
        return new DownloadOptions(
            selectedFormat,
            selectedFormat == "MP4" ? resolution : audioQuality,
            downloadFolder,
            Math.Round(speed, 2),
            preservePitch,
            volume, bass, treble,
            subtitles,
            clipStart, clipEnd);
    }

    private async Task FetchMetadataAsync()
    {
        // A fetch already in flight makes a second request return silently.
        if (metadataCancellation is not null) return;
        var urls = Urls();
        // More than one link skips the preview and queues all of them directly.
        if (urls.Length > 1) { Enqueue(); return; }
        if (urls.Length == 0 || !DownloadEngine.ValidUrl(urls[0]))
        {
            Notify("Please paste a valid http or https media link.");
            return;
        }
        if (!engine.IsReady)
        {
            Notify("The download engine is missing components. See Settings.");
            return;
        }

        IsFetching = true;
        // The token cancels itself after 60 seconds. CancelEverything can cancel it sooner.
        metadataCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        PreviewReady = false;
        PreviewTitle = "Reading media details…";
        PreviewDetail = "This usually takes a few seconds.";
        try
        {
            // Engine output is posted to the dispatcher, so AddLog and the bound Log change on the
            // UI thread.
            var info = await engine.FetchAsync(urls[0], line => dispatcher.BeginInvoke(() => AddLog(line)), metadataCancellation.Token);
            // Remembered so that Enqueue can give the job this title instead of leaving it
            // untitled.
            fetchedUrl = urls[0];
            fetchedTitle = info.Title;
            PreviewTitle = info.Title;
            PreviewDetail = string.Join("  ·  ", new[] { info.Creator, info.DurationText }.Where(x => !string.IsNullOrWhiteSpace(x)));
            PreviewReady = true;
            // With auto-start on, a successful fetch queues the link at once. Enqueue then clears
            // the link box and the preview.
            if (autoStart) Enqueue();
        }
        catch (OperationCanceledException)
        {
            // Reached both on the 60-second timeout and on an explicit cancel, which this message
            // cannot tell apart.
            PreviewTitle = "Fetching timed out or was cancelled.";
            PreviewDetail = "Please try again.";
        }
        catch (Exception ex)
        {
            PreviewTitle = "Could not read this link.";
            PreviewDetail = ex.Message;
            AddLog(ex.Message);
        }
        finally
        {
            // Disposing and nulling the source here reopens the guard at the top for the next
            // fetch, whether this one succeeded or failed.
            metadataCancellation.Dispose();
            metadataCancellation = null;
            IsFetching = false;
        }
    }

    private void Enqueue()
    {
        // Both this and StartCommand's disabled state prevent adding jobs while the engine is
        // being updated.
        if (isUpdating) { Notify("Please wait until the engine update finishes."); return; }
        var urls = Urls();
        if (urls.Length == 0) { Notify("Paste a link first."); return; }
        if (urls.Any(x => !DownloadEngine.ValidUrl(x)))
        {
            Notify("Please paste valid http or https media links.");
            return;
        }
        if (!engine.IsReady)
        {
            Notify("The download engine is missing components. See Settings.");
            CurrentPage = "Settings";
            return;
        }
        // The cap counts waiting jobs plus the new links only. With 98 waiting, adding 3 links
        // gives 101 and the whole batch is refused.
        if (Jobs.Count(j => j.IsWaiting) + urls.Length > 100)
        {
            Notify("Keep the queue to 100 links or fewer.");
            return;
        }

        try
        {
            // The options are captured once and shared by every job in this batch, so later
            // setting changes do not alter queued jobs.
            var options = CaptureOptions();
            Directory.CreateDirectory(options.Folder);
            foreach (var one in urls)
                Jobs.Add(new DownloadJob(one, options, one == fetchedUrl ? fetchedTitle : null));
            Url = "";
            ResetPreview();
            Save();
            Notify(urls.Length == 1 ? "Added to your downloads." : $"Added {urls.Length} links to your downloads.");
            CurrentPage = "Downloads";
            // If the queue loop is already running it will pick up the new jobs, so a second loop
            // is never started.
            if (!isDownloading) _ = RunQueueAsync();
        }
        catch (Exception ex) { Notify(ex.Message); }
    }

    /// <summary>
    /// Runs waiting jobs one at a time in list order until none are left. It re-reads the list each
    /// time, so jobs added or removed meanwhile are respected.
    /// </summary>
    private async Task RunQueueAsync()
    {
        IsDownloading = true;
        try
        {
            while (true)
            {
                // Picks the first waiting job on each pass. Jobs marked Cancelled by
                // CancelEverything are skipped, which ends the loop.
                var job = Jobs.FirstOrDefault(j => j.IsWaiting);
                if (job is null) break;

                // A new source for each job means that cancelling affects only the job currently
                // downloading.
                downloadCancellation = new CancellationTokenSource();
                ActiveJob = job;
                job.State = JobState.Running;
                job.Status = "Fetching media…";
                job.Detail = job.Url;
                FooterStatus = "Downloading";
                RefreshCounts();

                try
                {
                    // Progress and conversion lines arrive through HandleLine on the dispatcher.
                    // The returned value is the finished file's path.
                    var file = await engine.DownloadAsync(job.Url, job.Options, line => dispatcher.BeginInvoke(() => HandleLine(job, line)), downloadCancellation.Token);
                    job.State = JobState.Completed;
                    job.Progress = 100;
                    job.Status = "Completed";
                    job.Speed = "";
                    job.Eta = "";
                    job.Detail = Path.GetFileName(file);
                    job.ResultPath = file;
                    // When the title still equals the URL, the file name without its extension is
                    // shown instead.
                    if (job.Title == job.Url) job.Title = Path.GetFileNameWithoutExtension(file);
                    // History is appended in time order, and RefreshHistory reverses it to show
                    // the newest first.
                    store.Data.History.Add(new HistoryEntry(file, job.Options.Format, DateTime.Now.ToString("dd-MM-yyyy HH:mm")));
                    store.Data.TotalDownloads++;
                    OnPropertyChanged(nameof(TotalDownloads));
                    Save();
                    RefreshHistory();
                    FooterStatus = "Download completed";
                    // The folder opens only after the last waiting job, not once for each file in
                    // a batch.
                    if (openFolderWhenDone && !Jobs.Any(j => j.IsWaiting))
                        OpenPath(Path.GetDirectoryName(file)!, file);
                }
                catch (OperationCanceledException)
                {
                    // Marking the job Cancelled lets the loop continue with the next waiting job.
                    job.State = JobState.Cancelled;
                    job.Status = "Cancelled";
                    job.Detail = "Stopped by you. Partial files may remain in the folder.";
                    FooterStatus = "Download cancelled";
                }
                catch (Exception ex)
                {
                    job.State = JobState.Failed;
                    job.Status = "Failed";
                    job.Detail = ex.Message;
                    AddLog(ex.ToString());
                    FooterStatus = "Download needs attention";
                }
                finally
                {
                    // The source is released after every outcome so that CancelCurrentCommand has
                    // nothing to cancel between jobs.
                    downloadCancellation.Dispose();
                    downloadCancellation = null;
                    RefreshCounts();
                }
            }
        }
        finally
        {
            // Runs even if the loop throws, so the queue can be started again by the next Enqueue.
            IsDownloading = false;
            ActiveJob = null;
            // A footer that already reports completed, cancelled or failed is kept. Only a stale
            // "Downloading" text is reset.
            if (FooterStatus == "Downloading") FooterStatus = "Engine ready";
        }
    }

    /// <summary>
    /// Interprets one engine output line for a job. Progress lines update the numbers, finishing
    /// stages update the status, file lines are dropped, and everything else goes to the log.
    /// </summary>
    private void HandleLine(DownloadJob job, string line)
    {
        if (line.StartsWith(DownloadEngine.ProgressPrefix))
        {
            // The part after the prefix is split on '|'. For example, "42.5%|1.2MiB/s|00:10" gives
            // progress 42.5, speed "1.2MiB/s" and ETA "00:10".
            var parts = line[DownloadEngine.ProgressPrefix.Length..].Split('|');
            // Only the first run of digits and dots is used, parsed with the invariant culture so
            // that "42.5" reads the same in every locale.
            var pct = Regex.Match(parts[0], @"[\d.]+");
            if (double.TryParse(pct.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value))
                job.Progress = value;
            // Because these lines are posted to the dispatcher, one can arrive after the job has
            // finished. The status texts are only changed while the job is still running.
            if (job.IsRunning)
            {
                job.Status = "Downloading";
                if (parts.Length == 3)
                {
                    job.Speed = parts[1].Trim();
                    job.Eta = parts[2].Trim();
                    job.Detail = parts[1].Trim() + "  ·  " + parts[2].Trim() + " remaining";
                }
            }
        }
        else if (line.StartsWith(DownloadEngine.ConvertPrefix) || line.StartsWith("[Merger]") || line.StartsWith("[VideoConvertor]") || line.StartsWith("[ExtractAudio]"))
        {
            // Merge, convert and extract stages all show the same finishing status, with the
            // wording chosen by the job's format.
            job.Status = "Finishing your file…";
            job.Detail = job.Options.Format == "MP4" ? "Merging video and audio" : "Converting with your audio settings";
            job.Speed = "";
            job.Eta = "";
        }
        else if (!line.StartsWith(DownloadEngine.FilePrefix))
        {
            // Lines with the file prefix are consumed silently. Every other unrecognised line goes
            // to the log.
            AddLog(line);
        }
    }

    #endregion

    #region History

    public ObservableCollection<HistoryEntry> History { get; } = new();

    private string historyFilter = "";
    public string HistoryFilter
    {
        get => historyFilter;
        set { if (Set(ref historyFilter, value)) RefreshHistory(); }
    }

    public int TotalDownloads => store.Data.TotalDownloads;
    public bool HistoryEmpty => History.Count == 0;

    public RelayCommand OpenHistoryCommand { get; }
    public RelayCommand PlayHistoryCommand { get; }
    public RelayCommand ClearHistoryCommand { get; }

    /// <summary>
    /// Rebuilds the bound list from the stored history: newest first, optionally filtered, and
    /// capped at 300 entries. The stored history itself is never trimmed here.
    /// </summary>
    private void RefreshHistory()
    {
        History.Clear();
        // Reverse is applied to a copy of the sequence, so the stored order stays oldest-first.
        IEnumerable<HistoryEntry> items = store.Data.History.AsEnumerable().Reverse();
        if (!string.IsNullOrWhiteSpace(historyFilter))
            items = items.Where(h => h.FileName.Contains(historyFilter, StringComparison.OrdinalIgnoreCase) ||
                                     h.Format.Contains(historyFilter, StringComparison.OrdinalIgnoreCase));
        // Only the 300 newest matches are shown. HistoryCountText counts this shown list, not the
        // whole history.
        foreach (var h in items.Take(300)) History.Add(h);
        OnPropertyChanged(nameof(HistoryEmpty));
        OnPropertyChanged(nameof(TotalDownloads));
        OnPropertyChanged(nameof(HistoryCountText));
    }

    public string HistoryCountText => History.Count == 1 ? "1 file" : $"{History.Count} files";

    #endregion

    #region Settings pages

    private bool isUpdating;
    public bool IsUpdating
    {
        get => isUpdating;
        private set
        {
            // Updating blocks both StartCommand and UpdateEngineCommand, so both are refreshed.
            if (Set(ref isUpdating, value)) { UpdateEngineCommand.Refresh(); StartCommand.Refresh(); OnPropertyChanged(nameof(IsBusy)); }
        }
    }

    private string engineStatus = "";
    public string EngineStatus { get => engineStatus; private set => Set(ref engineStatus, value); }

    private string engineVersion = "";
    public string EngineVersion { get => engineVersion; private set => Set(ref engineVersion, value); }

    public bool EngineReady => engine.IsReady;

    private string log = "";
    public string Log { get => log; private set => Set(ref log, value); }

    public RelayCommand UpdateEngineCommand { get; }
    public RelayCommand ClearLogCommand { get; }

    /// <summary>
    /// Rebuilds the status texts from the engine's component check. It is called at start-up and
    /// after every update attempt.
    /// </summary>
    private void RefreshEngineStatus()
    {
        EngineStatus = engine.IsReady
            ? "All components found: yt-dlp, FFmpeg, FFprobe and Deno."
            : "Missing: " + string.Join(", ", engine.MissingComponents);
        OnPropertyChanged(nameof(EngineReady));
        OnPropertyChanged(nameof(HeroTitle));
        OnPropertyChanged(nameof(HeroSubtitle));
        FooterStatus = engine.IsReady ? "Engine ready" : "Engine needs attention";
    }

    private async Task LoadEngineVersionAsync()
    {
        // The version query is abandoned after 15 seconds.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var v = await engine.VersionAsync(cts.Token);
        // An empty result leaves the previous version text in place.
        if (!string.IsNullOrEmpty(v)) EngineVersion = "yt-dlp " + v;
    }

    private async Task UpdateEngineAsync()
    {
        // The same rule as the command's enabled state, rechecked here because the method can be
        // called while the button state is stale.
        if (isDownloading || isUpdating) { Notify("Finish your active downloads before updating the engine."); return; }
        IsUpdating = true;
        // The update is cancelled after five minutes, or earlier through CancelEverything.
        updateCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        FooterStatus = "Checking for engine updates…";
        try
        {
            var result = await engine.UpdateAsync(line => dispatcher.BeginInvoke(() => AddLog(line)), updateCancellation.Token);
            // Only exit code 0 counts as success, and the version is re-read in both cases.
            Notify(result.ExitCode == 0 ? "Download engine is up to date." : "Engine update failed. See the log in Settings.");
            await LoadEngineVersionAsync();
        }
        catch (Exception ex) { Notify(ex.Message); }
        finally
        {
            IsUpdating = false;
            updateCancellation.Dispose();
            updateCancellation = null;
            RefreshEngineStatus();
        }
    }

    /// <summary>
    /// Keeps the newest 1200 non-blank lines, dropping the oldest first. The whole Log string is
    /// rebuilt on each call.
    /// </summary>
    public void AddLog(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        logLines.Enqueue(line);
        while (logLines.Count > 1200) logLines.Dequeue();
        Log = string.Join(Environment.NewLine, logLines);
    }

    #endregion

    #region Support, licence, status

    private string contactName = "";
    private string contactEmail = "";
    private string contactSubject = "";
    private string contactMessage = "";
    private string contactStatus = "";

    public string ContactName { get => contactName; set => Set(ref contactName, value); }
    public string ContactEmail { get => contactEmail; set => Set(ref contactEmail, value); }
    public string ContactSubject { get => contactSubject; set => Set(ref contactSubject, value); }
    public string ContactMessage { get => contactMessage; set => Set(ref contactMessage, value); }
    public string ContactStatus { get => contactStatus; set => Set(ref contactStatus, value); }

    private bool consent;
    public bool Consent { get => consent; set => Set(ref consent, value); }

    private bool isSending;
    public bool IsSending
    {
        get => isSending;
        private set { if (Set(ref isSending, value)) SendSupportCommand.Refresh(); }
    }

    public string SupportAddress => "support@panda-help.example";
    public RelayCommand SendSupportCommand { get; }

    /// <summary>
    /// Sends the support form once it has been validated and consent is given. Name and email stay
    /// filled after success, and every field is kept after a failure.
    /// </summary>
    private async Task SendContactAsync()
    {
        if (isSending) return;
        var name = contactName.Trim();
        var email = contactEmail.Trim();
        var subject = contactSubject.Trim();
        var message = contactMessage.Trim();
        var validation = SupportClient.Validate(name, email, subject, message);
        // Validate returns an empty string when all fields are acceptable. Any other text is shown
        // as the reason.
        if (validation != "") { ContactStatus = validation; return; }
        if (!consent) { ContactStatus = "Please confirm that these details may be sent to support."; return; }

        // A null endpoint means sending is not set up, and the user is told to write an email
        // instead.
        var endpoint = SupportClient.Endpoint();
        if (endpoint is null)
        {
            ContactStatus = "Support sending is not connected yet. Please email support@panda-help.example.";
            return;
        }

        // Joining the fields with newlines means that any edit to any field changes the digest.
        var bytes = System.Text.Encoding.UTF8.GetBytes(string.Join('\n', name, email, subject, message));
        var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        // Resending unchanged text keeps the same request id, while any edited field gets a new
        // one.
        if (contactFingerprint != fingerprint)
        {
            contactFingerprint = fingerprint;
            contactRequestId = Guid.NewGuid().ToString();
        }

        IsSending = true;
        ContactStatus = "Sending your message…";
        try
        {
            // The request id was set just above whenever the digest changed, so it is never null
            // at this point.
            await SupportClient.SendAsync(endpoint, name, email, subject, message, contactRequestId!);
            ContactStatus = "Message accepted by the support server. We will reply to your email address.";
            ContactSubject = "";
            ContactMessage = "";
            Consent = false;
            // Clearing the digest gives the next message a new request id even if its text happens
            // to match.
            contactFingerprint = null;
        }
        catch
        {
            // Any exception is shown as one generic message. The digest is kept, so a retry of the
            // same text reuses its id.
            ContactStatus = "Your message could not be sent. Check your connection and try again. Your text has been kept.";
        }
        finally
        {
            IsSending = false;
        }
    }

    private string licenseKey;
    public string LicenseKey { get => licenseKey; private set => Set(ref licenseKey, value); }
    public RelayCommand CopyKeyCommand { get; }

    private string footerStatus = "Engine ready";
    public string FooterStatus { get => footerStatus; set => Set(ref footerStatus, value); }

    private string toastText = "";
    public string ToastText { get => toastText; private set => Set(ref toastText, value); }

    private bool toastVisible;
    public bool ToastVisible { get => toastVisible; private set => Set(ref toastVisible, value); }

    /// <summary>
    /// Field initialisers run before the constructor body, so this timer exists when its Tick
    /// handler is attached.
    /// </summary>
    private readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    public string Version => AppVersion;

    public string HeroTitle => engine.IsReady
        ? (isDownloading ? "Panda is downloading" : "Panda is ready")
        : "Panda needs attention";

    public string HeroSubtitle => engine.IsReady
        ? (isDownloading ? "Your files are on their way. Follow the progress under Downloads." : "Paste a link and your music or video is saved in seconds.")
        : "Some download components are missing. Open Settings for details.";

    /// <summary>
    /// Shows a toast for five seconds. A new toast replaces the text of a visible one.
    /// </summary>
    public void Notify(string text)
    {
        ToastText = text;
        ToastVisible = true;
        // Stopping before starting restarts the countdown, so every call gets the full five
        // seconds.
        toastTimer.Stop();
        toastTimer.Start();
    }

    private readonly Queue<string> logLines = new();

    #endregion

    #region Misc

    /// <summary>
    /// Adds contact sending to the IsBusy activities.
    /// </summary>
    public bool HasActiveWork => isDownloading || isUpdating || isFetching || isSending;

    /// <summary>
    /// Marks every waiting job Cancelled so the queue loop finds nothing more to run, then cancels
    /// the running download, fetch and update.
    /// </summary>
    public void CancelEverything()
    {
        // Only the state of each job changes and the collection itself is not modified, so
        // enumerating it directly is allowed here.
        foreach (var j in Jobs.Where(j => j.IsWaiting)) j.State = JobState.Cancelled;
        downloadCancellation?.Cancel();
        metadataCancellation?.Cancel();
        updateCancellation?.Cancel();
    }

    /// <summary>
    /// Copies every persisted field into store.Data and writes it out. A failure is shown as a
    /// toast instead of being thrown to the setter that called it.
    /// </summary>
    public void Save()
    {
        try
        {
            var s = store.Data;
            s.Format = selectedFormat;
            s.AudioQuality = audioQuality;
            s.Resolution = resolution;
            s.AutoStart = autoStart;
            s.Subtitles = subtitles;
            s.OpenFolderWhenDone = openFolderWhenDone;
            s.DarkMode = darkMode;
            s.TrimEnabled = trimEnabled;
            s.TrimStart = trimStart;
            s.TrimEnd = trimEnd;
            s.Speed = Math.Round(speed, 2);
            s.PreservePitch = preservePitch;
            s.Volume = volume;
            s.Bass = bass;
            s.Treble = treble;
            s.DownloadFolder = downloadFolder;
            // The whole settings object is written on every change, so settings already copied
            // into store.Data, such as the history, are persisted by each call too.
            store.Save();
        }
        catch (Exception ex)
        {
            Notify("Settings could not be saved: " + ex.Message);
        }
    }

    #endregion
}
