/*
 * Code-behind for the main window. It creates the MainViewModel, maps page names to page controls,
 * and reacts to the view model's PropertyChanged events by switching the visible page, applying
 * the theme and recolouring the engine dot. Shortcuts and navigation only set vm.CurrentPage; the
 * page switch happens when that change comes back through OnViewModelChanged. Closing is held back
 * while a support message is sending, asks for confirmation while work is active, and saves
 * settings last. RenderPage lays the root out at a fixed size and writes it to a PNG.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PandaDownloader.Services;
using PandaDownloader.ViewModels;

namespace PandaDownloader;

public partial class MainWindow
{
    private readonly MainViewModel vm;
    private readonly Dictionary<string, UserControl> pages;

    public MainViewModel ViewModel => vm;

    public MainWindow(SettingsStore store, DownloadEngine? engine = null)
    {
        InitializeComponent();

        // The folder dialog and the yes/no message box are passed to the view model as delegates,
        // so it can ask the user without touching WPF dialogs itself.
        vm = new MainViewModel(store, engine, Dispatcher)
        {
            FolderPicker = ChooseFolder,
            Confirm = (text, title) => MessageBox.Show(this, text, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes,
        };
        DataContext = vm;

        // These keys must match the strings held in vm.CurrentPage; ShowPage ignores any name not
        // listed here.
        pages = new Dictionary<string, UserControl>
        {
            ["Home"] = PageHome,
            ["Download"] = PageDownload,
            ["Downloads"] = PageDownloads,
            ["History"] = PageHistory,
            ["Audio studio"] = PageAudio,
            ["Settings"] = PageSettings,
            ["Support"] = PageSupport,
            ["License"] = PageLicense,
        };

        // Example: for an 800×600 work area, MinWidth = min(980, max(640, 776)) = 776 and Width =
        // min(1280, max(776, 764)) = 776. For 1920×1040, the size becomes 1280×860 with minimums
        // of 980×660.
        Rect work = SystemParameters.WorkArea;
        MinWidth = Math.Min(980, Math.Max(640, work.Width - 24));
        MinHeight = Math.Min(660, Math.Max(460, work.Height - 24));
        Width = Math.Min(1280, Math.Max(MinWidth, work.Width - 36));
        Height = Math.Min(860, Math.Max(MinHeight, work.Height - 36));
        vm.PropertyChanged += OnViewModelChanged;
        ApplyTheme();
        UpdateEngineDot();
        ShowPage(vm.CurrentPage, false);
        PreviewKeyDown += OnShortcut;
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.CurrentPage)) ShowPage(vm.CurrentPage, true);
        else if (e.PropertyName == nameof(MainViewModel.DarkMode)) ApplyTheme();
        else if (e.PropertyName is nameof(MainViewModel.EngineReady) or nameof(MainViewModel.IsDownloading) or nameof(MainViewModel.FooterStatus)) UpdateEngineDot();
    }

    private void UpdateEngineDot()
    {
        // Warning when the engine is not ready, accent while downloading, success otherwise.
        EngineDot.Fill = (Brush)FindResource(!vm.EngineReady ? "WarningBrush" : vm.IsDownloading ? "AccentBrush" : "SuccessBrush");
    }

    private void ShowPage(string name, bool animate)
    {
        // For an unknown name the current page stays visible.
        if (!pages.TryGetValue(name, out UserControl? target)) return;
        foreach (UserControl page in pages.Values)
            page.Visibility = page == target ? Visibility.Visible : Visibility.Collapsed;
        // Fades the page in from 0.15 to full opacity over 170 ms.
        if (animate)
            target.BeginAnimation(OpacityProperty, new DoubleAnimation(0.15, 1, TimeSpan.FromMilliseconds(170)));
        if (name == "Download") PageDownload.FocusUrl();
    }

    private void OnShortcut(object sender, KeyEventArgs e)
    {
        // Requires Control alone, so for example Ctrl+Shift+N does nothing here.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        switch (e.Key)
        {
            case Key.N: vm.CurrentPage = "Download"; e.Handled = true; break;
            case Key.D: vm.CurrentPage = "Downloads"; e.Handled = true; break;
            case Key.H: vm.CurrentPage = "History"; e.Handled = true; break;
            case Key.OemComma: vm.CurrentPage = "Settings"; e.Handled = true; break;
        }
    }

    private string? ChooseFolder(string initial)
    {
        OpenFolderDialog dialog = new()
        {
            Title = "Choose download folder",
            InitialDirectory = initial,
        };
        // Returns null when the dialog is cancelled.
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    private void ApplyTheme()
    {
        // Dark mode shows the veil fully; light mode shows it at 0.55.
        Veil.Opacity = vm.DarkMode ? 1 : 0.55;
    }

    private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    private void TitleDrag(object sender, MouseButtonEventArgs e)
    {
        // Clicks on title-bar buttons pass through so the buttons handle them; a double-click
        // toggles maximize instead.
        if (e.OriginalSource is ButtonBase) return;
        if (e.ClickCount == 2) { MaximizeClick(sender, e); return; }
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // DragMove throws InvalidOperationException if the button is no longer down; that case
            // is ignored.
            try { DragMove(); } catch (InvalidOperationException) { }
        }
    }

    protected override void OnStateChanged(EventArgs e)
    {
        Root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
        base.OnStateChanged(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A sending support message blocks closing outright, before the active-work prompt is
        // reached.
        if (vm.IsSending)
        {
            vm.Notify("Please wait until your support message has finished sending.");
            e.Cancel = true;
            return;
        }
        if (vm.HasActiveWork)
        {
            if (MessageBox.Show(this, "There are still active downloads. Close Panda and stop the queue?", "Exit Panda", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // Cancels the active work once the user confirms, then falls through to Save.
            vm.CancelEverything();
        }
        vm.Save();
        base.OnClosing(e);
    }

    /// <summary>
    /// Draws the chosen page offscreen at the given pixel size and 96 DPI, then writes it to target
    /// as a PNG, creating the target's folder first.
    /// </summary>
    public void RenderPage(string page, string target, int width = 1280, int height = 860)
    {
        vm.CurrentPage = page;
        ShowPage(page, false);
        foreach (UserControl item in pages.Values)
        {
            // Clearing the animation stops a running fade, which would otherwise override the
            // Opacity of 1 set below.
            item.BeginAnimation(OpacityProperty, null);
            item.Opacity = 1;
        }
        Root.Width = width;
        Root.Height = height;
        Root.Measure(new Size(width, height));
        Root.Arrange(new Rect(0, 0, width, height));
        Root.UpdateLayout();
        RenderTargetBitmap bitmap = new(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(Root);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using FileStream stream = File.Create(target);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(stream);
    }
}
