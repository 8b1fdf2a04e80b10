namespace SAP.Net.Http.Logging
{
    /// <summary>
    /// Switches the logging of a <see cref="HttpClient"/>'s requests on and off.
    /// </summary>
    public class LoggingControl
    {
        /// <summary>
        /// Gets or sets whether each request and its response or failure is logged. Off by default.
        /// </summary>
        public bool IsEnabled { get; set; }
    }
}
