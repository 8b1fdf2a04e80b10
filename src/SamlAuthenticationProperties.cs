using System;
using SAP.Supportability;

namespace SAP.Net.Http
{
    /// <summary>
    /// The Saml authentication properties to be used during the back and forth with the identity provider.
    /// </summary>
    public class SamlAuthenticationProperties
    {
        /// <summary>
        /// Default header name, also restored whenever the setter receives null, empty or
        /// whitespace.
        /// </summary>
        private string samlIdentifyingHeader = "com.sap.cloud.security.login";

        /// <summary>
        /// Initializes a new instance of the <see cref="SamlAuthenticationProperties"/> class.
        /// </summary>
        public SamlAuthenticationProperties()
        {
        }

        /// <summary>
        /// The end point to call at the very end of the authentication flow.
        /// </summary>
        public Uri SamlFinishEndpoint
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates whether an UI should be presented for Saml authentication.
        /// </summary>
        public bool NoAuthLauncher
        {
            get;
            set;
        }

        /// <summary>
        /// The Saml finish endpoint identification parameter.
        /// </summary>
        public string SamlFinishEndpointParameter
        {
            get;
            set;
        }

        /// <summary>
        /// The name of the HTTP header that is used to identify fetching SAML authentication data.
        /// </summary>
        public string SamlIdentifyingHeader
        {
            get
            {
                return this.samlIdentifyingHeader;
            }

            set
            {
                // Null, empty or whitespace values fall back to the default, so the getter never
                // returns a blank name.
                this.samlIdentifyingHeader = String.IsNullOrWhiteSpace(value) ? "com.sap.cloud.security.login" : value;
            }
        }
    }
}
