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
    /// AIAgentView
    /// </summary>
    [GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
    public partial class AIAgentView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        #pragma warning disable 1591
    
        #line 103 "..\..\..\..\Views\AIAgentView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal System.Windows.Controls.GroupBox ExchangesBox;
        
        #line default
        #line hidden
        
        
        #line 107 "..\..\..\..\Views\AIAgentView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal System.Windows.Controls.Button ReportAiContentButton;
        
        #line default
        #line hidden
        
        
        #line 137 "..\..\..\..\Views\AIAgentView.xaml"
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Needed for XAML backwards compatibility while migrating to WPF Toolkit")]
        internal Microsoft.Web.WebView2.Wpf.WebView2 WebView;
        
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
            System.Uri resourceLocater = new System.Uri("/EvneRen;V1.1.94.0;component/views/aiagentview.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\Views\AIAgentView.xaml"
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
            this.ExchangesBox = ((System.Windows.Controls.GroupBox)(target));
            return;
            case 2:
            this.ReportAiContentButton = ((System.Windows.Controls.Button)(target));
            
            #line 107 "..\..\..\..\Views\AIAgentView.xaml"
            this.ReportAiContentButton.Click += new System.Windows.RoutedEventHandler(this.ReportAiContent_Click);
            
            #line default
            #line hidden
            return;
            case 3:
            this.WebView = ((Microsoft.Web.WebView2.Wpf.WebView2)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
