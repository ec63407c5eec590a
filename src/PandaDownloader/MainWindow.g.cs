#pragma warning disable 1591

namespace PandaDownloader {
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        #line 42 "..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.Grid Root;
        
        #line default
        #line hidden

        
        #line 46 "..\..\..\MainWindow.xaml"
        internal System.Windows.Shapes.Rectangle Veil;
        
        #line default
        #line hidden

        
        #line 104 "..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.StackPanel NavPanel;
        
        #line default
        #line hidden

        
        #line 145 "..\..\..\MainWindow.xaml"
        internal System.Windows.Shapes.Ellipse EngineDot;
        
        #line default
        #line hidden

        
        #line 160 "..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.Grid PageHost;
        
        #line default
        #line hidden

        
        #line 194 "..\..\..\MainWindow.xaml"
        internal PandaDownloader.Views.HomePage PageHome;
        
        #line default
        #line hidden

        
        #line 195 "..\..\..\MainWindow.xaml"
        internal PandaDownloader.Views.DownloadPage PageDownload;
        
        #line default
        #line hidden

        
        #line 196 "..\..\..\MainWindow.xaml"
        internal PandaDownloader.Views.DownloadsPage PageDownloads;
        
        #line default
        #line hidden

        
        #line 197 "..\..\..\MainWindow.xaml"
        internal PandaDownloader.Views.HistoryPage PageHistory;
        
        #line default
        #line hidden

        
        #line 198 "..\..\..\MainWindow.xaml"
        internal PandaDownloader.Views.AudioPage PageAudio;
        
        #line default
        #line hidden

        
        #line 199 "..\..\..\MainWindow.xaml"
        internal PandaDownloader.Views.SettingsPage PageSettings;
        
        #line default
        #line hidden

        
        #line 200 "..\..\..\MainWindow.xaml"
        internal PandaDownloader.Views.SupportPage PageSupport;
        
        #line default
        #line hidden

        
        #line 201 "..\..\..\MainWindow.xaml"
        internal PandaDownloader.Views.LicensePage PageLicense;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.13.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/PandaDownloader;V11.0.0.0;component/mainwindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\MainWindow.xaml"
            global::System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.13.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes")]
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        /// <summary>
        /// Connects the .NET object to the XAML markup.
        /// </summary>
        /// <param name="connectionId">This parameter is ignored. It remains here to avoid breaking apps that were created prior to 3.0 Preview 1 (dotnet/wpf#3384).</param>
        /// <param name="target">The .NET object to connect to the XAML markup. For individual event handlers, use _CreateDelegate instead.</param>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.13.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        public void Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.Root = ((System.Windows.Controls.Grid)(target));
            return;
            case 2:
            this.Veil = ((System.Windows.Shapes.Rectangle)(target));
            return;
            case 3:
            
            #line 68 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Border)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.TitleDrag);
            
            #line default
            #line hidden
            return;
            case 4:
            
            #line 117 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.MinimizeClick);
            
            #line default
            #line hidden
            return;
            case 5:
            
            #line 118 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.MaximizeClick);
            
            #line default
            #line hidden
            return;
            case 6:
            
            #line 119 "..\..\..\MainWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CloseClick);
            
            #line default
            #line hidden
            return;
            case 7:
            this.NavPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 8:
            this.EngineDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 9:
            this.PageHost = ((System.Windows.Controls.Grid)(target));
            return;
            case 10:
            this.PageHome = ((PandaDownloader.Views.HomePage)(target));
            return;
            case 11:
            this.PageDownload = ((PandaDownloader.Views.DownloadPage)(target));
            return;
            case 12:
            this.PageDownloads = ((PandaDownloader.Views.DownloadsPage)(target));
            return;
            case 13:
            this.PageHistory = ((PandaDownloader.Views.HistoryPage)(target));
            return;
            case 14:
            this.PageAudio = ((PandaDownloader.Views.AudioPage)(target));
            return;
            case 15:
            this.PageSettings = ((PandaDownloader.Views.SettingsPage)(target));
            return;
            case 16:
            this.PageSupport = ((PandaDownloader.Views.SupportPage)(target));
            return;
            case 17:
            this.PageLicense = ((PandaDownloader.Views.LicensePage)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
