/*
 * Borderless, non-resizable startup window centred on screen. It shows the app name, a stage
 * message and a thin progress bar, and callers update both through SetStage.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PandaDownloader;

public sealed class SplashWindow : Window
{
    private readonly TextBlock stage = new() { Text = "Starting…", Foreground = Brushes.White, Margin = new Thickness(0, 12, 0, 8) };
    /// <summary>
    /// Maximum of 1 makes the value a fraction, so 0.5 fills half the bar.
    /// </summary>
    private readonly ProgressBar progress = new() { Maximum = 1, Height = 6 };

    public SplashWindow()
    {
        Title = "Panda Downloader";
        Width = 380;
        // Width stays fixed at 380 while the height grows to fit the text and bar.
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(0x15, 0x18, 0x1E));
        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Children = { new TextBlock { Text = "Panda Downloader", Foreground = Brushes.White, FontSize = 22 }, stage, progress },
        };
    }

    public void SetStage(string text, double fraction)
    {
        stage.Text = text;
        progress.Value = fraction;
    }
}
