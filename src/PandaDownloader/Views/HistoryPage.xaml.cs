/*
 * Code-behind for the history page, which only loads its markup.
 */
using System.Windows.Controls;

namespace PandaDownloader.Views;

public partial class HistoryPage : UserControl
{
    public HistoryPage()
    {
        InitializeComponent();
    }
}
