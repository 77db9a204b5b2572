// Stand-in for Rebex.Security.Certificates (a paid library): certificates, chains and their
// validation, over System.Security.Cryptography.X509Certificates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Rebex.Security.Certificates
{
    /// <summary>A certificate, with its private key when loaded from a PFX file.</summary>
    public class Certificate
    {
        internal Certificate(X509Certificate2 certificate) { X509 = certificate; }
        internal X509Certificate2 X509 { get; }

        public static Certificate LoadPfx(string path, string password) =>
            new Certificate(new X509Certificate2(path, password, X509KeyStorageFlags.Exportable));
    }

    /// <summary>A distinguished name, such as an issuer that the server accepts.</summary>
    public class DistinguishedName
    {
    }

    public enum ValidationOptions
    {
        None
    }

    [Flags]
    public enum ValidationStatus
    {
        TimeNotValid = 1,
        Revoked = 2,
        UnknownCA = 4,
        RootNotTrusted = 8,
        IncompleteChain = 16,
        Expired = 32,
        CnNotMatch = 64,
        UnknownError = 128
    }

    public class ValidationResult
    {
        internal ValidationResult(ValidationStatus status) { Status = status; }
        public ValidationStatus Status { get; }
        public bool Valid => Status == 0;
    }

    /// <summary>A certificate and the ones that issued it, leaf first.</summary>
    public class CertificateChain
    {
        internal CertificateChain(IEnumerable<X509Certificate2> certificates) { Certificates = certificates.ToList(); }
        internal List<X509Certificate2> Certificates { get; }

        /// <summary>
        /// The chain holds only the given certificate, whereas Rebex's BuildFrom also gathers the
        /// certificates that issued it; a client certificate sent through this chain therefore goes
        /// without its intermediates.
        /// </summary>
        public static CertificateChain BuildFrom(Certificate certificate) => new CertificateChain(new[] { certificate.X509 });

        /// <summary>
        /// Builds the chain against the machine's trusted roots (no revocation check) and matches
        /// the common name against the leaf's DNS names.
        /// </summary>
        public ValidationResult Validate(string commonName, ValidationOptions options)
        {
            ValidationStatus status = 0;
            using (var chain = new X509Chain())
            {
                // Revocation is never checked here, so Revoked is never reported, unlike Rebex,
                // which checks revocation unless the options say to skip it; ValidationOptions has
                // only None in this stub.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.ExtraStore.AddRange(Certificates.Skip(1).ToArray());
                chain.Build(Certificates[0]);
                foreach (X509ChainStatus element in chain.ChainStatus)
                {
                    switch (element.Status)
                    {
                        case X509ChainStatusFlags.NoError: break;
                        case X509ChainStatusFlags.NotTimeValid: status |= ValidationStatus.TimeNotValid; break;
                        case X509ChainStatusFlags.Revoked: status |= ValidationStatus.Revoked; break;
                        case X509ChainStatusFlags.UntrustedRoot: status |= ValidationStatus.RootNotTrusted; break;
                        case X509ChainStatusFlags.PartialChain: status |= ValidationStatus.IncompleteChain; break;
                        default: status |= ValidationStatus.UnknownError; break;
                    }
                }
            }
            if (!MatchesName(Certificates[0], commonName))
                status |= ValidationStatus.CnNotMatch;
            return new ValidationResult(status);
        }

        private static bool MatchesName(X509Certificate2 certificate, string name)
        {
            var names = new List<string> { certificate.GetNameInfo(X509NameType.DnsName, false) };
            X509Extension san = certificate.Extensions["2.5.29.17"];
            if (san != null)
                names.AddRange(san.Format(false).Split(',').Select(n => n.Trim()).Where(n => n.StartsWith("DNS Name=") || n.StartsWith("DNS:"))
                    .Select(n => n.Substring(n.IndexOfAny(new[] { '=', ':' }) + 1)));
            return names.Any(n => n != null && (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
                || (n.StartsWith("*.") && name.IndexOf('.') > 0 && string.Equals(n.Substring(1), name.Substring(name.IndexOf('.')), StringComparison.OrdinalIgnoreCase))));
        }
    }
}
