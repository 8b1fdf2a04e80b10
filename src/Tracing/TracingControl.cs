namespace SAP.Net.Http.Tracing
{
    /// <summary>
    /// Switches the end-to-end tracing of a <see cref="HttpClient"/>'s requests on and off.
    /// </summary>
    public class TracingControl
    {
        /// <summary>
        /// Gets or sets whether each exchange is recorded in the end-to-end trace. Off by default.
        /// </summary>
        public bool IsEnabled { get; set; }
    }
}
