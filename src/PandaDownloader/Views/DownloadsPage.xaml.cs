/*
 * Code-behind for the downloads page, which only loads its markup.
 */
using System.Windows.Controls;

namespace PandaDownloader.Views;

public partial class DownloadsPage : UserControl
{
    public DownloadsPage()
    {
        InitializeComponent();
    }
}
