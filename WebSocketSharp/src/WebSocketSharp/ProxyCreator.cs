using System;
using System.Net;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace WebSocketSharp
{
    /// <summary>
    /// Picks how a TcpClient to the target is opened from the proxy settings. Callers must handle a
    /// null return, because the SOCKS and HTTP paths return null when the proxy refuses the
    /// request.
    /// </summary>
    internal static class ProxyCreator
    {
        public static TcpClient Get(string pTarget, int pPort, ProxySettings pSettings)
        {
            switch (pSettings.Method)
            {
                case ProxyMethods.HTTP:
                    // The HTTP tunnel takes its arguments in a different order from the SOCKS
                    // helpers: proxy host, port, user, password, then the target.
                    return createHttpTunnel(pSettings.Host, pSettings.Port, pSettings.User, pSettings.Password, pTarget, pPort);
                case ProxyMethods.SOCKS4:
                    return createSocks4Tunnel(pSettings.Host, pSettings.Port, pTarget, pPort, pSettings.User, pSettings.Password);
                case ProxyMethods.SOCKS5:
                    return createSocks5Tunnel(pSettings.Host, pSettings.Port, pTarget, pPort, pSettings.User, pSettings.Password);
                // TELNET and LOCAL are treated the same as None here and connect straight to the
                // target.
                case ProxyMethods.None:
                case ProxyMethods.TELNET:
                case ProxyMethods.LOCAL:
                default:
                    // Create connection without Proxy
                    return new TcpClient(pTarget, pPort);
            }
        }

        /// <summary>
        /// Créé un tunnel à travers un proxy en version 4 (Pas d'authentification possible avec cette version !)
        /// </summary>
        /// <param name="proxyAdress">L'adresse IP du proxy</param>
        /// <param name="proxyPort">Le port sur lequel se connecter au proxy</param>
        /// <param name="destAddress"> L'adresse du serveur distant</param>
        /// <param name="destPort">Le port sur lequel se connecter</param>
        /// <param name="userName">Nonutilisé en v4</param>
        /// <param name="password">Nonutilisé en v4</param>
        /// <returns>Une socket connectée, NULL en cas d'erreur</returns>
        private static TcpClient createSocks4Tunnel(string proxyAdress, int proxyPort, string destAddress, int destPort, string userName, string password)
        {
            // Buffers pour lire/écrire sur la socket
            byte[] buffer = new byte[257];
            byte[] bufferAnswer = new byte[257];
            string error = "";
            // Socket
            TcpClient socket;
            IPAddress[] destIP;
            byte[] destIPbytes;
            byte[] destPortbytes;

            // Recupération des bytes IP du distant
            destIP = Dns.GetHostAddresses(destAddress);
            // The first IPv4 address is used: DSTIP has room for four bytes only. A name with no
            // IPv4 address throws here, before the proxy is connected to.
            destIPbytes = destIP.First(ip => ip.AddressFamily == AddressFamily.InterNetwork).GetAddressBytes();

            // Connexion à la socket
            socket = new TcpClient(proxyAdress, proxyPort);
            // BitConverter gives the bytes in machine order. Index 1 then index 0 are the low two
            // bytes in big-endian order only on a little-endian machine. Example: port 8080
            // (0x1F90) is sent as 0x1F, 0x90.
            destPortbytes = BitConverter.GetBytes(destPort);

            // Génération de la requête
            buffer[0] = 0x04; // VN
            // Command 1 asks the proxy for a CONNECT to the target.
            buffer[1] = 0x01; // CD
            buffer[2] = destPortbytes[1];  // DSTPORT
            buffer[3] = destPortbytes[0];  // DSTPORT
            destIPbytes.CopyTo(buffer, 4); // DSTIP
            // The empty user id is ended by this zero byte, so the user name passed in is never
            // sent, and the request is always 9 bytes.
            buffer[8] = 0x00;  // NULL Byte
            // Envoi de la requête
            socket.GetStream().Write(buffer, 0, 9);

            // Lecture de la réponse
            int len = socket.GetStream().Read(bufferAnswer, 0, bufferAnswer.Length);
            // A single Read is expected to return the whole 8-byte reply. A reply split across TCP
            // segments is rejected as a protocol error.
            if (len != 8)
            {
                error = "SOCKS4 Protocol error : Response should be 8 bytes long";
            }
            else if (bufferAnswer[0] != 0x00)
            {
                error = "SOCKS4 Protocol error : First response bit should be 0 (reply code version)";
            }
            else
            {
                switch (bufferAnswer[1])
                {
                    // Code 90 means the request was granted. The socket is handed to the caller
                    // still open.
                    case 90:
                        return socket;
                    case 91:
                        error = "Request rejected or failed";
                        break;
                    case 92:
                        error = "Request rejected : SOCKS server cannot connect to identd on the client";
                        break;
                    case 93:
                        error = "Request rejected : client and identd report different userids";
                        break;
                    default:
                        error = "SOCKS4 Protocol error : invalid result code (" + bufferAnswer[1] + ")";
                        break;
                }
            }

            // Echec :
            socket.Close();
            // The reason for failure only goes to the console. The caller just sees null.
            Console.WriteLine(error);
            return null;
        }

        /// <summary>
        /// Créé un tunnel à travers un proxy en version 5 !
        /// </summary>
        /// <param name="proxyAdress">L'adresse IP du proxy</param>
        /// <param name="proxyPort">Le port sur lequel se connecter au proxy</param>
        /// <param name="destAddress"> L'adresse du serveur distant</param>
        /// <param name="destPort">Le port sur lequel se connecter</param>
        /// <param name="userName">Le nom d'utilisateur</param>
        /// <param name="password">Le password</param>
        /// <returns>Une socket connectée, NULL en cas d'erreur</returns>
        private static TcpClient createSocks5Tunnel(string proxyAdress, int proxyPort, string destAddress, int destPort, string userName, string password)
        {
            // Buffers pour lire/écrire sur la socket
            byte[] buffer = new byte[257];
            byte[] bufferAnswer = new byte[257];
            string error = "";
            // Socket
            TcpClient socket;

            // Recupération des bytes IP du distant => si destAddress n'est pas une IP, on resoud le nom en IP
            // GetHostAddresses retourne une IP en premier, puis genere une erreur si pas trouvé
            IPAddress[] destIP = Dns.GetHostAddresses(destAddress);

            // Connexion à la socket
            socket = new TcpClient(proxyAdress, proxyPort);

            /* Authentification */
            // Phase de demande d'un type d'authentification
            // Gnération du buffer
            buffer[0] = 0x05;     // VER
            // Two methods are offered, so the proxy can choose between no authentication and
            // user/password.
            buffer[1] = 0x02;     // NBAUTH

            buffer[2] = 0x00;     // NULL AUTH : on permet au proxy de ne pas exiger d'authent pour se connecter
            buffer[3] = 0x02;     // USER/PWD AUTH
            
            // Envoi
            socket.GetStream().Write(buffer, 0, 4);

            // Réception de la réponse
            int len = socket.GetStream().Read(bufferAnswer, 0, bufferAnswer.Length);
            // The method selection reply is version plus the chosen method, so anything other than
            // exactly 2 bytes from one Read counts as a failure.
            if (len != 2)
            {
                error = "SOCKS5 Protocol error : Response (message selection method) should be 2 bytes long";
            }
            else
            {
                switch (bufferAnswer[1])
                {
                    case 0xFF:
                        error = "SOCKS5 protocol : No authentication method accepted by socks server";
                        break;
                    case 0x00:
                        // No authentication is needed, so error stays empty and the code goes on
                        // to the connect request.
                        break; //-------------------------
                    case 0x01: // GSSAPI ---------
                        error = "SOCKS5 protocol : GSSAPI authentication not implemented yet";
                        break; //-------------------------
                    case 0x02: // USER/PWD--------
                        // Génération de la trame d'authentification
                        buffer[0] = 0x01; // VERSION
                        // ULEN and PLEN are single bytes holding the UTF-8 byte counts. A combined
                        // length over 254 bytes overruns the 257-byte buffer and throws.
                        byte[] userBytes = Encoding.UTF8.GetBytes(userName);
                        byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
                        buffer[1] = (byte)userBytes.Length; // ULEN
                        userBytes.CopyTo(buffer, 2); // USER
                        buffer[2 + userBytes.Length] = (byte)passwordBytes.Length; // PLEN
                        passwordBytes.CopyTo(buffer, 2 + userBytes.Length + 1); // PASSWD
                        // The frame length is 1 version byte + 1 ULEN byte + user + 1 PLEN byte +
                        // password. Example: user "ab" and password "xyz" give 2+2+1+3 = 8 bytes.
                        socket.GetStream().Write(buffer, 0, 2 + userBytes.Length + 1 + passwordBytes.Length);

                        len = socket.GetStream().Read(bufferAnswer, 0, bufferAnswer.Length);
                        if (len != 2)
                        {
                            error = "SOCKS5 Protocol error : Response (username/password authentication) should be 2 bytes long";
                        }
                        else
                        {
                            // L'authentification est le deuxième byte de réponse
                            if (bufferAnswer[1] != 0x00)
                            {
                                // A non-zero status in the second byte means the proxy refused the
                                // credentials.
                                error = "username/password authentication failed";
                            }
                        }
                        break;
                    default:
                        error = "unsupported authentication method";
                        break;
                }
            }

            // On est authentifié : 
            if (error != "")
            {
                // Every failure in negotiation closes the connection to the proxy before returning
                // null.
                socket.Close();
                Console.WriteLine(error);
                return null;
            }
            buffer[0] = 0x05; // VER
            buffer[1] = 0x01; // CMD
            // The same buffer is reused. Bytes left over from the negotiation phase past the
            // length written below are never sent.
            buffer[2] = 0x00; // RSV

            byte[] hostbytes;
            // The name is always resolved locally, and GetHostAddresses throws if it cannot be
            // resolved. So this always sends an IP address, and the domain-name branch below is
            // only reached if the first entry is null.
            IPAddress hostAddr;
            hostAddr = destIP[0];
            if (hostAddr != null)
            {
                // Determiner le type d'adresse
                switch (hostAddr.AddressFamily)
                {
                    case AddressFamily.InterNetwork:
                        // Address type 1 is a 4-byte IPv4 address. Type 4 below is a 16-byte IPv6
                        // address.
                        buffer[3] = 0x01;
                        break;
                    case AddressFamily.InterNetworkV6:
                        buffer[3] = 0x04;
                        break;
                }
                hostbytes = hostAddr.GetAddressBytes();
            }
            else
            {
                buffer[3] = 0x03;
                hostbytes = Encoding.UTF8.GetBytes(destAddress);
            }
            // DST.ADDR 
            hostbytes.CopyTo(buffer, 4);
            // DST.PORT is big-endian. It takes the same byte-order assumption as the SOCKS4 path.
            byte[] destPortbytes = BitConverter.GetBytes(destPort);
            // DST.PORT
            buffer[4 + hostbytes.Length] = destPortbytes[1];
            buffer[4 + hostbytes.Length + 1] = destPortbytes[0];

            // Envoi
            socket.GetStream().Write(buffer, 0, 4 + hostbytes.Length + 2);

            // On attend la réponse
            len = socket.GetStream().Read(bufferAnswer, 0, bufferAnswer.Length);
            // A reply shorter than two bytes has no status byte of its own: the buffer still holds
            // the method selection's.
            if (len < 2)
            {
                socket.Close();
                Console.WriteLine("SOCKS5 Protocol error : Response (connect request) should be at least 2 bytes long");
                return null;
            }
            // Only the status byte is used, and the bound address in the rest of the reply is
            // ignored.
            switch (bufferAnswer[1])
            {
                case 0x00:
                    // Status 0 means the tunnel is open. From here the socket carries raw traffic
                    // to the target.
                    return socket; // Connexion OK
                case 0x01:
                    error = "Request rejected : general failure";
                    break;
                case 0x02:
                    error = "Request rejected : connection not allowed by ruleset";
                    break;
                case 0x03:
                    error = "Request rejected : network unreachable";
                    break;
                case 0x04:
                    error = "Request rejected : host unreachable";
                    break;
                case 0x05:
                    error = "Request rejected : connection refused by destination host";
                    break;
                case 0x06:
                    error = "Request rejected : TTL expired";
                    break;
                case 0x07:
                    error = "Request rejected : command not supported / protocol error";
                    break;
                case 0x08:
                    error = "Request rejected : address type not supported";
                    break;
                default:
                    error = "SOCKS5 Protocol error : status code (" + bufferAnswer[1] + ") not defined in rfc";
                    break;
            }

            // Echec
            socket.Close();
            // As in the SOCKS4 path, the reason only goes to the console.
            Console.WriteLine(error);
            return null;
        }

        /// <summary>
        /// Créé un tunnel à travers un proxy HTTP
        /// </summary>
        /// <param name="proxyipadd">L'IP du proxy</param>
        /// <param name="port">Port du proxy</param>
        /// <param name="struid">Login sur le proxy (pas forcément utilisé)</param>
        /// <param name="strpwd">Mot de passe (pas forcément utilisé)</param>
        /// <param name="desthost">Hôte de destination</param>
        /// <param name="destport">Port de desination</param>
        /// <returns></returns>
        static private TcpClient createHttpTunnel(string proxyipadd, int port, string struid, string strpwd, string desthost, int destport)
        {
            // The target is written as host:port, as the CONNECT request line needs.
            var destaddport = desthost + ":" + destport;
            var tcpc = new TcpClient(proxyipadd, port);
            string encodedUIDPWD = encodeUIDPWD(struid, strpwd);
            // The Proxy-Authorization header is always sent, even when user and password are
            // empty. Lines end with a bare LF rather than CRLF.
            string typedtext = "CONNECT " + destaddport + " HTTP/1.0\nProxy-Authorization:Basic " + encodedUIDPWD + "\n\n";
            var bytesToSend = Encoding.UTF8.GetBytes(typedtext);
            byte[] bytesToRead = new byte[500];
            // Connexion au proxy
            tcpc.GetStream().Write(bytesToSend, 0, bytesToSend.Length);
            // Lecture de la réponse
            tcpc.GetStream().Read(bytesToRead, 0, bytesToRead.Length);
            var response = Encoding.UTF8.GetString(bytesToRead);
            // Only a 200 status code in the status line counts as success.
            string[] statusLine = response.Split(' ', '\r', '\n');
            if (statusLine.Length < 2 || statusLine[1] != "200")
            {
                tcpc.Close();
                return null; // Erreur
            }
            return tcpc; // OK 
        }
        // Encode en b64
        private static string encodeUIDPWD(string uid, string pwd)
        {
            // The Basic credential is the base64 of "user:password" in UTF-8. Example: "a" and "b"
            // encode "a:b" to "YTpi".
            byte[] bytes = Encoding.UTF8.GetBytes(uid + ":" + pwd);
            return Convert.ToBase64String(bytes);
        }
    }

    /// <summary>
    /// Both constructors are protected, so settings can only be built through a derived class.
    /// </summary>
    public class ProxySettings
    {
        public string Host { get; protected set; }
        public int Port { get; protected set; }
        public string User { get; protected set; }
        public string Password { get; protected set; }
        public ProxyMethods Method { get; protected set; }
        public ProxyAuthMethod AuthMethod { get; protected set; }
        protected ProxySettings(string pProxyHost, int pProxyPort, string pProxyUser, string pProxyPass, ProxyMethods pProxyMethod, ProxyAuthMethod pProxyAuthMethod)
        {
            Host = pProxyHost;
            Port = pProxyPort;
            User = pProxyUser;
            Password = pProxyPass;
            Method = pProxyMethod;
            AuthMethod = pProxyAuthMethod;
        }
        protected ProxySettings()
        {
            Host = "";
            // The default port is 443 while Method is None. In that case Get ignores the proxy
            // host and port entirely.
            Port = 443;
            User = "";
            Password = "";
            Method = ProxyMethods.None;
            AuthMethod = ProxyAuthMethod.None;
        }
    }

    public enum ProxyMethods
    {
        None,
        SOCKS4,
        SOCKS5,
        HTTP,
        TELNET,
        LOCAL
    }

    public enum ProxyAuthMethod
    {
        None,
        Basic,
        Ntlm,
        Unknown,
        Err
    }
}
