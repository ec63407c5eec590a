/*
 * Code-behind for the license page; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace PandaDownloader.Views;

public partial class LicensePage : UserControl
{
    public LicensePage()
    {
        InitializeComponent();
    }
}
