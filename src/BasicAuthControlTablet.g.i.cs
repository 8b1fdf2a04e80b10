// What the XAML compiler would generate for BasicAuthControlTablet.xaml: the x:Name fields and InitializeComponent().
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace SAP.Net.Http
{
    partial class BasicAuthControlTablet
    {
        internal Image AccountImage;
        internal TextBox TBUserName;
        private bool contentLoaded;

        public void InitializeComponent()
        {
            if (contentLoaded)
            {
                return;
            }
            contentLoaded = true;
            Application.LoadComponent(this, new Uri("ms-appx:///SAP.Net.Http/BasicAuthControlTablet.xaml"));
        }
    }
}
