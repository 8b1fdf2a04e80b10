// What the XAML compiler would generate for SamlAuthControl.xaml: the x:Name fields and InitializeComponent().
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace SAP.Net.Http
{
    partial class SamlAuthControl
    {
        internal Grid SamlAuthControlRootGrid;
        internal StackPanel SamlAuthControlHeader;
        internal WebView webBrowser;
        internal ProgressBar progressBar;
        internal Grid SamlAuthControlContentHeader;
        internal AppBarButton SamlAuthControlBackButton;
        internal TextBlock SamlAuthControlTabletHeaderTitle;
        internal TextBlock SamlAuthControlPhoneHeaderTitle;
        private bool contentLoaded;

        public void InitializeComponent()
        {
            if (contentLoaded)
            {
                return;
            }
            contentLoaded = true;
            Application.LoadComponent(this, new Uri("ms-appx:///SAP.Net.Http/SamlAuthControl.xaml"));
        }
    }
}
