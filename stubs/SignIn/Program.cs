// Stand-in for the Azure sign-in service (login.microsoftonline.com), which is not reachable here.
// It is an HTTP proxy on 127.0.0.1: a CONNECT to login.microsoftonline.com:443 is answered with TLS
// under the certificate it is given (one for that name, signed by a CA that Mono trusts), and the
// requests of MSAL's client-credentials flow are served: the instance and OpenID metadata, and a
// token for the one client id and secret it was started with, an invalid_client error for any other.
// Other destinations are refused.
// Usage: SignIn <port> <certificate.pfx> <pfx password> <client id> <client secret>
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;

namespace BelveNex.StandIns.SignIn
{
    public static class Program
    {
        private const string Host = "login.microsoftonline.com";
        private static X509Certificate2 _certificate;
        private static string _clientId;
        private static string _clientSecret;

        public static void Main(string[] args)
        {
            _certificate = new X509Certificate2(args[1], args[2]);
            _clientId = args[3];
            _clientSecret = args[4];
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Sign-in stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream network = client.GetStream())
            {
                try
                {
                    string[] request = ReadLine(network).Split(' ');
                    while (ReadLine(network).Length > 0) { }
                    if (request[0] != "CONNECT" || !string.Equals(request[1], Host + ":443", StringComparison.OrdinalIgnoreCase))
                    {
                        Write(network, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        return;
                    }
                    Write(network, "HTTP/1.1 200 Connection established\r\n\r\n");
                    using (var tls = new SslStream(network))
                    {
                        tls.AuthenticateAsServer(_certificate);
                        while (ServeRequest(tls)) { }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>Answers one HTTP request; false when the client has closed the connection.</summary>
        private static bool ServeRequest(Stream stream)
        {
            string line = ReadLine(stream);
            if (line.Length == 0) return false;
            string[] request = line.Split(' ');
            int length = 0;
            string header;
            while ((header = ReadLine(stream)).Length > 0)
            {
                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(header.Substring(15).Trim());
            }
            var body = new byte[length];
            for (int read = 0; read < length;)
                read += stream.Read(body, read, length - read);
            string path = request[1].Split('?')[0];
            string[] segments = path.Trim('/').Split('/');
            string origin = "https://" + Host + "/";

            if (request[0] == "GET" && path == "/common/discovery/instance")
                Respond(stream, 200, "{\"tenant_discovery_endpoint\":\"" + origin + "common/v2.0/.well-known/openid-configuration\",\"api-version\":\"1.1\","
                    + "\"metadata\":[{\"preferred_network\":\"" + Host + "\",\"preferred_cache\":\"" + Host + "\",\"aliases\":[\"" + Host + "\"]}]}");
            else if (request[0] == "GET" && path.EndsWith("/.well-known/openid-configuration"))
                Respond(stream, 200, "{\"token_endpoint\":\"" + origin + segments[0] + "/oauth2/v2.0/token\",\"authorization_endpoint\":\"" + origin + segments[0]
                    + "/oauth2/v2.0/authorize\",\"issuer\":\"" + origin + segments[0] + "/v2.0\"}");
            else if (request[0] == "POST" && path.EndsWith("/oauth2/v2.0/token"))
            {
                NameValueCollection form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
                // A wrong grant type or an unknown client id also gets this invalid_client answer,
                // whereas the real service answers those with other errors.
                if (form["grant_type"] == "client_credentials" && form["client_id"] == _clientId && form["client_secret"] == _clientSecret)
                    Respond(stream, 200, "{\"token_type\":\"Bearer\",\"expires_in\":3599,\"ext_expires_in\":3599,\"access_token\":\"" + Guid.NewGuid().ToString("N") + "\"}");
                else
                    Respond(stream, 401, "{\"error\":\"invalid_client\",\"error_description\":\"AADSTS7000215: Invalid client secret provided.\",\"error_codes\":[7000215]}");
            }
            else
                Respond(stream, 404, "{\"error\":\"not_found\"}");
            return true;
        }

        private static void Respond(Stream stream, int status, string json)
        {
            byte[] content = Encoding.UTF8.GetBytes(json);
            Write(stream, $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {content.Length}\r\n\r\n");
            stream.Write(content, 0, content.Length);
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r') line.Append((char)b);
            }
            return line.ToString();
        }
    }
}
