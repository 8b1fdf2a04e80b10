/*
 * Code-behind for a tablet basic-authentication dialog. The constructor sets a
 * BasicAuthControlViewModel as the data context and focuses the user name box. When the control
 * loads, it shows the account picture and remembers its parent Popup. The OK and Cancel buttons
 * pass their outcome to the view model and then close that Popup. While a text box has focus and
 * the device is rotated, the control shrinks to half the window height, and it returns to full
 * height when focus is lost.
 */
using System;
using Windows.Devices.Sensors;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System.UserProfile;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media.Imaging;

namespace SAP.Net.Http
{
    public sealed partial class BasicAuthControlTablet : UserControl
    {
        private SimpleOrientationSensor orientationSensor;
        private Popup rootWindow;

        public BasicAuthControlTablet()
        {
            // GetDefault can return null when no sensor exists, so each use below checks for null
            // first.
            orientationSensor = SimpleOrientationSensor.GetDefault();
            this.InitializeComponent();
            ViewModel = new BasicAuthControlViewModel();
            this.DataContext = ViewModel;
            try{
                // Reading the package can throw; the exception is swallowed, so
                // ApplicationExecutable keeps its default.
                dynamic package = Windows.ApplicationModel.Package.Current;
                ViewModel.ApplicationExecutable = package.DisplayName;
            }catch (Exception){}
            if(orientationSensor != null){
                orientationSensor.OrientationChanged += orientationSensor_OrientationChanged;
            }
            this.TBUserName.Focus(FocusState.Programmatic);
        }

        public BasicAuthControlViewModel ViewModel{
            get;
            set;
        }

        private void orientationSensor_OrientationChanged(SimpleOrientationSensor sender, SimpleOrientationSensorOrientationChangedEventArgs args)
        {
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Check if there is account picture available
            IStorageFile accountPic = UserInformation.GetAccountPicture(AccountPictureKind.SmallImage);
            if (accountPic != null)
            {
                using IRandomAccessStream accountPicStream = await accountPic.OpenAsync(FileAccessMode.Read);
                BitmapImage bmp = new BitmapImage();
                await bmp.SetSourceAsync(accountPicStream);

                // Make the image visible
                this.AccountImage.Source = bmp;
            }
            // This is null when the parent is not a Popup, and Close later sets IsOpen on it, so
            // Close depends on Loaded having run.
            rootWindow = this.Parent as Popup;
        }

        private void Button_OkClick(object sender, RoutedEventArgs e)
        {
            Close(false);
        }

        private void Button_CancelClick(object sender, RoutedEventArgs e){
            Close(true);
        }

        private void Close(bool isCanceled)
        {
            this.ViewModel.Close(isCanceled);
            this.rootWindow.IsOpen = false;
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // The default value is NotRotated, so without a sensor the height is left unchanged.
            SimpleOrientation orientation = new SimpleOrientation();
            if (orientationSensor != null)
            {
                orientation = orientationSensor.GetCurrentOrientation();
            }
            if ((orientation == SimpleOrientation.Rotated90DegreesCounterclockwise) || (orientation == SimpleOrientation.Rotated270DegreesCounterclockwise))
            {
                // For example, a window 768 pixels high gives the control a height of 384.
                this.Height = Window.Current.Bounds.Height / 2;
            }
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (this.Height != Window.Current.Bounds.Height)
            {
                this.Height = Window.Current.Bounds.Height;
            }
        }

    }
}
