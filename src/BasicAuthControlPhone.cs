using System;
using System.Windows.Input;
using SAP.Net.Http;
using Windows.ApplicationModel.Resources;
using Windows.Devices.Sensors;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
namespace SAP.Net.Http
{
    /// <summary>
    /// Useer control for authentication process.
    /// </summary>
    public sealed partial class BasicAuthControlPhone : UserControl, ICommand
    {
        private SimpleOrientationSensor orientationSensor;
        /// <summary>
        /// Members are resolved at runtime, so the parent must expose the dialog button properties
        /// and Hide, or each call throws a runtime binder exception.
        /// </summary>
        private dynamic rootWindow;
        const string okCommandParameter = "OK";
        const string cancelCommandParameter = "CANCEL";

        /// <summary>
        /// Gets/sets the <see cref="BasicAuthControlViewModel">view model</see> that is provided to the user control for authentication process.
        /// </summary>
        public BasicAuthControlViewModel ViewModel { get; set; }

        /// <summary>
        /// Creates a new instance of the <see cref="BasicAuthControlPhone"/> class.
        /// </summary>
        public BasicAuthControlPhone()
        {
            // This is null on devices without the sensor, so later uses check for it.
            orientationSensor = SimpleOrientationSensor.GetDefault();
            this.InitializeComponent();
            this.ViewModel = new BasicAuthControlViewModel();
            this.DataContext = this.ViewModel;

            if (orientationSensor != null)
            {
                orientationSensor.OrientationChanged += orientationSensor_OrientationChanged;
            }

            TBUserName.Focus(FocusState.Keyboard);
        }

        private void orientationSensor_OrientationChanged(SimpleOrientationSensor sender, SimpleOrientationSensorOrientationChangedEventArgs args)
        {

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Parent is read here rather than in the constructor because it is only set once the
            // control is attached. Close depends on this having run with a non-null parent.
            this.rootWindow = this.Parent;
            if (this.rootWindow != null)
            {
                this.rootWindow.IsPrimaryButtonEnabled = true;
                this.rootWindow.IsSecondaryButtonEnabled = true;
                // Both buttons share this command. The parameter tells them apart.
                this.rootWindow.PrimaryButtonCommand = this;
                this.rootWindow.SecondaryButtonCommand = this;
                this.rootWindow.PrimaryButtonCommandParameter = okCommandParameter;
                this.rootWindow.SecondaryButtonCommandParameter = cancelCommandParameter;

                ResourceLoader resourceLoader = ResourceLoader.GetForCurrentView("SAP.Net.Http/Resources");
                this.rootWindow.PrimaryButtonText = resourceLoader.GetString("signInButton").ToLower();
                this.rootWindow.SecondaryButtonText = resourceLoader.GetString("cancelButton").ToLower();
            }
        }

        #region ICommand

        /// <summary>
        /// Defines the method that determines if the current command object can execute on its current target. Always returns true.
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Occurs when changes occur that affect whether the command should be executed.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // CanExecute never changes, so handlers are discarded rather than stored.
            add { }
            remove { }
        }


        /// <summary>
        /// Defines the method to be called when the command is invoked.
        /// </summary>
        /// <param name="parameter"></param>
        public void Execute(object parameter)
        {
            if (parameter != null)
            {
                // OK reports not canceled, and CANCEL reports canceled. Any other value does
                // nothing.
                if (parameter.ToString() == okCommandParameter) this.Close(false);
                if (parameter.ToString() == cancelCommandParameter) this.Close(true);
            }
        }

        #endregion

        private void Close(bool isCanceled)
        {
            ViewModel.Close(isCanceled);
            this.rootWindow.Hide();
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            SimpleOrientation orientation = SimpleOrientation.NotRotated;
            if (orientationSensor != null)
            {
                orientation = orientationSensor.GetCurrentOrientation();
            }
            // Only the two landscape readings get 100. Portrait, face up or down, and a missing
            // sensor all get 200.
            if (orientation == SimpleOrientation.Rotated90DegreesCounterclockwise || orientation == SimpleOrientation.Rotated270DegreesCounterclockwise)
                this.Height = 100;
            else
                this.Height = 200;
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // This restores the full window height when either input box loses focus.
            if (this.Height != Window.Current.Bounds.Height)
                this.Height = Window.Current.Bounds.Height;
        }
    }
}
