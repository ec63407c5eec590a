/*
 * Code-behind for the settings page; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace PandaDownloader.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
    }
}
