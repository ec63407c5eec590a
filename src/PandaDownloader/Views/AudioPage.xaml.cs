/*
 * Code-behind for the audio page, which only loads its markup.
 */
using System.Windows.Controls;

namespace PandaDownloader.Views;

public partial class AudioPage : UserControl
{
    public AudioPage()
    {
        InitializeComponent();
    }
}
