#pragma warning disable 1591

namespace CryptoApp.WPF {
    using LiveCharts;
    using LiveCharts.Wpf;
    using MaterialDesignThemes.Wpf;
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Net.Mail;
    using System.Net.Mime;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    
    
    /// <summary>
    /// LoggedInView
    /// </summary>
    [GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
    public partial class LoggedInView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        #pragma warning disable 1591
    
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal MaterialDesignThemes.Wpf.DialogHost TrackedAssetDialogBox;
        
        #line default
        #line hidden
        
        
        #line 20 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal System.Windows.Controls.Grid MainGrid;
        
        #line default
        #line hidden
        
        
        #line 22 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal System.Windows.Controls.Grid DragingGrid;
        
        #line default
        #line hidden
        
        
        #line 79 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal System.Windows.Controls.Button BTMinimize;
        
        #line default
        #line hidden
        
        
        #line 88 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal System.Windows.Controls.Button BTRestore;
        
        #line default
        #line hidden
        
        
        #line 98 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal System.Windows.Controls.Button BTMaximize;
        
        #line default
        #line hidden
        
        
        #line 99 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal System.Windows.Controls.Button BTClose;
        
        #line default
        #line hidden
        
        
        #line 101 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal CryptoApp.WPF.CustomControls.Gauge SyncGauge;
        
        #line default
        #line hidden
        
        
        #line 187 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal System.Windows.Controls.Grid PortfolioSwitcher;
        
        #line default
        #line hidden
        
        
        #line 226 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal System.Windows.Controls.Border PortfolioChip;
        
        #line default
        #line hidden
        
        
        #line 271 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal System.Windows.Controls.TextBlock SwitchTextblockTB;
        
        #line default
        #line hidden
        
        
        #line 286 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal MaterialDesignThemes.Wpf.PackIcon iconPortfolio;
        
        #line default
        #line hidden
        
        
        #line 293 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal MaterialDesignThemes.Wpf.PackIcon iconWallet;
        
        #line default
        #line hidden
        
        
        #line 300 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal MaterialDesignThemes.Wpf.PackIcon iconNewsPaper;
        
        #line default
        #line hidden
        
        
        #line 307 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal MaterialDesignThemes.Wpf.PackIcon iconMarket;
        
        #line default
        #line hidden
        
        
        #line 314 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal MaterialDesignThemes.Wpf.PackIcon iconMarginTrading;
        
        #line default
        #line hidden
        
        
        #line 321 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal MaterialDesignThemes.Wpf.PackIcon iconBanking;
        
        #line default
        #line hidden
        
        
        #line 328 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal MaterialDesignThemes.Wpf.PackIcon iconTools;
        
        #line default
        #line hidden
        
        
        #line 335 "..\..\..\..\LoggedInView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal MaterialDesignThemes.Wpf.PackIcon iconAIAgent;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [DebuggerNonUserCode()]
        [GeneratedCode("PresentationBuildTasks", "10.0.11.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/EvneRen;V1.1.94.0;component/loggedinview.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\LoggedInView.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [DebuggerNonUserCode()]
        [GeneratedCode("PresentationBuildTasks", "10.0.11.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [DebuggerNonUserCode()]
        [GeneratedCode("PresentationBuildTasks", "10.0.11.0")]
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.TrackedAssetDialogBox = ((MaterialDesignThemes.Wpf.DialogHost)(target));
            return;
            case 2:
            this.MainGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 3:
            this.DragingGrid = ((System.Windows.Controls.Grid)(target));
            
            #line 22 "..\..\..\..\LoggedInView.xaml"
            this.DragingGrid.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.DragingGrid_MouseLeftButtonDown);
            
            #line default
            #line hidden
            return;
            case 4:
            this.BTMinimize = ((System.Windows.Controls.Button)(target));
            
            #line 81 "..\..\..\..\LoggedInView.xaml"
            this.BTMinimize.Click += new System.Windows.RoutedEventHandler(this.BTMinimize_Click);
            
            #line default
            #line hidden
            return;
            case 5:
            this.BTRestore = ((System.Windows.Controls.Button)(target));
            
            #line 90 "..\..\..\..\LoggedInView.xaml"
            this.BTRestore.Click += new System.Windows.RoutedEventHandler(this.BTMaxiResto_Click);
            
            #line default
            #line hidden
            return;
            case 6:
            this.BTMaximize = ((System.Windows.Controls.Button)(target));
            
            #line 98 "..\..\..\..\LoggedInView.xaml"
            this.BTMaximize.Click += new System.Windows.RoutedEventHandler(this.BTMaxiResto_Click);
            
            #line default
            #line hidden
            return;
            case 7:
            this.BTClose = ((System.Windows.Controls.Button)(target));
            
            #line 100 "..\..\..\..\LoggedInView.xaml"
            this.BTClose.Click += new System.Windows.RoutedEventHandler(this.BTClose_Click);
            
            #line default
            #line hidden
            return;
            case 8:
            this.SyncGauge = ((CryptoApp.WPF.CustomControls.Gauge)(target));
            return;
            case 9:
            this.PortfolioSwitcher = ((System.Windows.Controls.Grid)(target));
            return;
            case 10:
            this.PortfolioChip = ((System.Windows.Controls.Border)(target));
            return;
            case 11:
            this.SwitchTextblockTB = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 12:
            this.iconPortfolio = ((MaterialDesignThemes.Wpf.PackIcon)(target));
            return;
            case 13:
            this.iconWallet = ((MaterialDesignThemes.Wpf.PackIcon)(target));
            return;
            case 14:
            this.iconNewsPaper = ((MaterialDesignThemes.Wpf.PackIcon)(target));
            return;
            case 15:
            this.iconMarket = ((MaterialDesignThemes.Wpf.PackIcon)(target));
            return;
            case 16:
            this.iconMarginTrading = ((MaterialDesignThemes.Wpf.PackIcon)(target));
            return;
            case 17:
            this.iconBanking = ((MaterialDesignThemes.Wpf.PackIcon)(target));
            return;
            case 18:
            this.iconTools = ((MaterialDesignThemes.Wpf.PackIcon)(target));
            return;
            case 19:
            this.iconAIAgent = ((MaterialDesignThemes.Wpf.PackIcon)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
