using System.Security.Principal;

namespace WebSocketSharp
{
	/// <summary>
	/// A simple object holding the URL, IP and user agent of a request
	/// </summary>
    public class CredentialFinderIdenty
    {
        /// <summary>
        /// The raw URL or request URI.
        /// </summary>
        private string _rawUrlOrRequestUri;

        /// <summary>
        /// The ip address
        /// </summary>
        private string _ip;

        /// <summary>
        /// The user agent
        /// </summary>
        private string _useragent;

        /// <summary>
        /// The ip address proxied for X-Forwarded-For
        /// </summary>
        private string _forwardedIP;

        /// <summary>
        /// Gets the raw URL or request URI.
        /// </summary>
        /// <value>The raw URL or request URI.</value>
        public string RawUrlOrRequestUri
        {
            get
            {
                return _rawUrlOrRequestUri;
            }
            // Stored as given. Whether it holds a raw URL or a full request URI depends on who
            // fills it in, so readers should parse it defensively.
            set
            {
                _rawUrlOrRequestUri = value;
            }
        }

        /// <summary>
        /// Gets the IP.
        /// </summary>
        /// <value>The IP.</value>
        public string IP
        {
            get
            {
                return _ip;
            }
            // A plain string, never parsed here. It may be null, empty or in any address format
            // the caller chose.
            set
            {
                _ip = value;
            }
        }

        /// <summary>
        /// Gets the user agent.
        /// </summary>
        /// <value>The user agent.</value>
        public string UserAgent
        {
            get
            {
                return _useragent;
            }
            // The client software string is kept verbatim and may be null or empty.
            set
            {
                _useragent = value;
            }
        }

        /// <summary>
        /// Gets the forwarded IP, the IP via X-Forwarded-For.
        /// </summary>
        /// <value>The forwarded IP.</value>
        public string ForwardedIP
        {
            get
            {
                return _forwardedIP;
            }
            // Kept apart from IP so the directly connected address is never replaced by a header
            // value. Nothing here checks one against the other, and either may be null.
            set
            {
                _forwardedIP = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialFinderIdenty"/> class.
        /// </summary>
        public CredentialFinderIdenty()
        {
        }
    }
}
