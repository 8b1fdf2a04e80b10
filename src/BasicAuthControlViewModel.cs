using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SAP.Net.Http
{
    /// <summary>
    /// The view model of the basic authentication controls: what the prompt shows, what the user typed and how the
    /// prompt was closed.
    /// </summary>
    public class BasicAuthControlViewModel : INotifyPropertyChanged
    {
        private string host;
        private string realm;
        private string userName;
        private string password;
        private string applicationExecutable;

        /// <summary>
        /// Occurs when a property value changes, so that bindings see values set after the data context.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets or sets the host that challenged the request.
        /// </summary>
        public string Host { get { return host; } set { SetProperty(ref host, value); } }

        /// <summary>
        /// Gets or sets the realm of the challenge.
        /// </summary>
        public string Realm { get { return realm; } set { SetProperty(ref realm, value); } }

        /// <summary>
        /// Gets or sets the user name typed by the user.
        /// </summary>
        public string UserName { get { return userName; } set { SetProperty(ref userName, value); } }

        /// <summary>
        /// Gets or sets the password typed by the user.
        /// </summary>
        public string Password { get { return password; } set { SetProperty(ref password, value); } }

        /// <summary>
        /// Gets or sets the name of the application that asks for the credentials.
        /// </summary>
        public string ApplicationExecutable { get { return applicationExecutable; } set { SetProperty(ref applicationExecutable, value); } }

        /// <summary>
        /// Gets whether the prompt was closed with OK.
        /// </summary>
        public bool IsOkPressed { get; private set; }

        /// <summary>
        /// Records how the prompt was closed: OK unless it was canceled.
        /// </summary>
        public void Close(bool isCanceled)
        {
            IsOkPressed = !isCanceled;
        }

        private void SetProperty(ref string field, string value, [CallerMemberName] string propertyName = null)
        {
            if (field == value)
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
