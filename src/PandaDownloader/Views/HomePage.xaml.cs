/*
 * Code-behind for the home page: pressing Enter in the URL box runs the view model's StartCommand,
 * and dropping text on the box puts the trimmed text into its Url. The drag helpers are static and
 * take the view model as a parameter instead of reading DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using PandaDownloader.ViewModels;

namespace PandaDownloader.Views;

public partial class HomePage : UserControl
{
    public HomePage()
    {
        InitializeComponent();
    }

    private void UrlKeyDown(object sender, KeyEventArgs e)
    {
        // Other keys pass through to normal text entry.
        if (e.Key != Key.Return) return;
        // Pressing Enter in the URL box starts the download.
        Vm?.StartCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// Null when DataContext is not a MainViewModel, so Enter and drops then leave the view model
    /// alone.
    /// </summary>
    private MainViewModel? Vm => DataContext as MainViewModel;

    internal static void HandleDragOver(DragEventArgs e)
    {
        // Only text data is accepted; anything else shows the no-drop cursor.
        e.Effects = (e.Data.GetDataPresent(DataFormats.Text) || e.Data.GetDataPresent(DataFormats.UnicodeText))
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    internal static void HandleDrop(MainViewModel? vm, DragEventArgs e)
    {
        // Unicode text is tried first, then plain text.
        var text = e.Data.GetData(DataFormats.UnicodeText) as string
                   ?? e.Data.GetData(DataFormats.Text) as string;
        // Blank text or a missing view model leaves Url unchanged, though the drop is still marked
        // handled.
        if (!string.IsNullOrWhiteSpace(text) && vm != null)
            vm.Url = text.Trim();
        e.Handled = true;
    }

    private void UrlDragOver(object sender, DragEventArgs e) => HandleDragOver(e);

    private void UrlDrop(object sender, DragEventArgs e) => HandleDrop(Vm, e);
}
