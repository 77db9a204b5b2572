using Rebex.Net;
using Rebex.Security.Certificates;
using System.Linq;

namespace BelveNex.Triggers.Email.Core
{
    /// <summary>
    /// Supplies a client certificate when the server asks for one during the TLS handshake.
    /// </summary>
    public class CustomRequestHandler : ICertificateRequestHandler
    {
        private readonly string _path;
        private readonly string _password;
        /// <summary>
        ///  Loads certificate and private key from a PFX file, returning one certificate with a private key
        /// </summary>
        /// <param name="certpath"></param>
        /// <param name="certpassword"></param>
        public CustomRequestHandler(string certpath, string certpassword)
        {
            _path = certpath;
            _password = certpassword;
        }

        /// <summary>
        /// This method is called when the server requests a client certificate.
        /// The certificate and private key are loaded from the configured PFX file.
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="issuers"></param>
        /// <returns></returns>
        public CertificateChain Request(TlsSocket socket, DistinguishedName[] issuers)
        {
            // The PFX file is read again on every request, and the issuers the server lists are
            // not used to pick a certificate.
            Rebex.Security.Certificates.Certificate certificate = Rebex.Security.Certificates.Certificate.LoadPfx(_path, _password);
            return CertificateChain.BuildFrom(certificate);
        }
    }
}
