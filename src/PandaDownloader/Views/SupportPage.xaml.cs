/*
 * Code-behind for the support page; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace PandaDownloader.Views;

public partial class SupportPage : UserControl
{
    public SupportPage()
    {
        InitializeComponent();
    }
}
