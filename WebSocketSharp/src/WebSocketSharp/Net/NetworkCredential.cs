namespace WebSocketSharp.Net
{
    /// <summary>
    /// A user name and password, with an optional domain, as held by CredentialFinderIdentity.
    /// </summary>
    public class NetworkCredential
    {
        public string Username { get; }
        public string Password { get; }
        public string Domain { get; }

        public NetworkCredential(string username, string password, string domain = null)
        {
            Username = username;
            Password = password;
            Domain = domain;
        }
    }
}
