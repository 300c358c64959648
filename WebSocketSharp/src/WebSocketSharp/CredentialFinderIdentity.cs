using System;
using System.Security.Principal;
using WebSocketSharp.Net;

namespace WebSocketSharp
{
	/// <summary>
	/// A simple element returned from our Finder api call
	/// </summary>
    public class CredentialFinderIdentity
    {
        /// <summary>
        /// The NetworkCredential object that describes your user/password/domain
        /// </summary>
        private NetworkCredential _credential;
        
        /// <summary>
        /// The auth type, basic or digest
        /// </summary>
        private string _authType;

        /// <summary>
        /// Extra data from the authentication provider
        /// </summary>
        private object _authData;

        /// <summary>
        /// Gets the Credential object - the user/password and optional domain
        /// </summary>
        /// <value>The Credential Object.</value>
        public NetworkCredential Credential
        {
            // Nothing is validated here. The getter returns null until a value is assigned, so
            // callers must check before reading the user or password.
            get
            {
                return _credential;
            }
            set
            {
                _credential = value;
            }
        }

        /// <summary>
        /// Gets the type of the auth.
        /// </summary>
        /// <value>The type of the auth.</value>
        public string AuthType
        {
            get
            {
                return _authType;
            }
            // Any string is stored unchanged, including null or a value other than basic or
            // digest. Code comparing it has to handle unknown values and casing.
            set
            {
                _authType = value;
            }
        }

        /// <summary>
        /// Gets extra auth data.
        /// </summary>
        public object AuthData
        {
            get
            {
                return _authData;
            }
            // Holds whatever object the provider hands over. This class never inspects, copies or
            // disposes it, so the caller keeps ownership.
            set
            {
                _authData = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialFinderIdentity"/> class.
        /// </summary>
        public CredentialFinderIdentity()
        {
        }
    }
}
