#pragma warning disable 1591

namespace CryptoApp.WPF.LoggedInViews {
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    
    
    /// <summary>
    /// BitcoinView
    /// </summary>
    [GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
    public partial class BitcoinView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        
        #pragma warning disable 1591
    
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal System.Windows.Controls.Grid MainGridBitcoin;
        
        #line default
        #line hidden
        
        
        #line 75 "..\..\..\..\Views\BitcoinView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal System.Windows.Controls.ListBox XpubAddressesList;
        
        #line default
        #line hidden
        
        
        #line 119 "..\..\..\..\Views\BitcoinView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal System.Windows.Controls.ListBox ListView;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [DebuggerNonUserCode()]
        [GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/EvneRen;V1.1.94.0;component/views/bitcoinview.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\Views\BitcoinView.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [DebuggerNonUserCode()]
        [GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.MainGridBitcoin = ((System.Windows.Controls.Grid)(target));
            return;
            case 2:
            this.XpubAddressesList = ((System.Windows.Controls.ListBox)(target));
            return;
            case 3:
            this.ListView = ((System.Windows.Controls.ListBox)(target));
            return;
            }
            this._contentLoaded = true;
        }
        
        [DebuggerNonUserCode()]
        [GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 4:
            
            #line 154 "..\..\..\..\Views\BitcoinView.xaml"
            ((System.Windows.Controls.ListView)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ListView_SelectionChanged);
            
            #line default
            #line hidden
            break;
            case 5:
            
            #line 169 "..\..\..\..\Views\BitcoinView.xaml"
            ((System.Windows.Controls.ListView)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ListView_SelectionChanged);
            
            #line default
            #line hidden
            break;
            }
        }
    }
}

#pragma warning restore 1591
