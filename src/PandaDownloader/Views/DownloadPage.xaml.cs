/*
 * Code-behind for the download page. FocusUrl moves focus to the URL box, and drops onto it go to
 * HomePage's shared handlers along with this page's view model.
 */
using System.Windows;
using System.Windows.Controls;

using PandaDownloader.ViewModels;

namespace PandaDownloader.Views;

public partial class DownloadPage : UserControl
{
    public DownloadPage()
    {
        InitializeComponent();
    }

    public void FocusUrl()
    {
        UrlBox.Focus();
    }

    private void UrlDragOver(object sender, DragEventArgs e) => HomePage.HandleDragOver(e);

    /// <summary>
    /// The as-cast passes null when DataContext is not a MainViewModel.
    /// </summary>
    private void UrlDrop(object sender, DragEventArgs e) => HomePage.HandleDrop(DataContext as MainViewModel, e);
}
