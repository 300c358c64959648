using System;
using System.Security.Principal;

namespace WebSocketSharp
{
    /// <summary>
    /// Carries the signed-in principal with its scheme and extra login data. Every field starts
    /// null and stays null until assigned.
    /// </summary>
    public class CredentialIdentityData
    {
        /// <summary>
        /// The principal field
        /// </summary>
        private IPrincipal _principal;

        /// <summary>
        /// The authorization scheme field
        /// </summary>
        private string _authType;

        /// <summary>
        /// Extra authentication data
        /// </summary>
        private object _authData;

        /// <summary>
        /// Gets the Principal object for authentication.
        /// </summary>
        /// <value>The principal.</value>
        public IPrincipal Principal
        {
            get
            {
                return _principal;
            }
            // The principal is kept by reference, so later changes to that same object show
            // through this property.
            set
            {
                _principal = value;
            }
        }

        /// <summary>
        /// Gets the Authorization Type that will be used when authenticating.
        /// </summary>
        /// <value>The type of the auth.</value>
        public string AuthType
        {
            get
            {
                return _authType;
            }
            // The scheme is stored as given with no check against the principal's own identity
            // type.
            set
            {
                _authType = value;
            }
        }

        /// <summary>
        /// Gets the authData.
        /// </summary>
        /// <value>The auth data.</value>
        public object AuthData
        {
            get
            {
                return _authData;
            }
            // Stored and returned untouched. Ownership of the object stays with whoever assigned
            // it.
            set
            {
                _authData = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialIdentityData"/> class.
        /// </summary>
        public CredentialIdentityData()
        {
        }
    }
}
