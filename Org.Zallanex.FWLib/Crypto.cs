using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Org.Zallanex.Crypto
{
    /// <summary>
    /// How far a certificate chain has to reach.
    /// </summary>
    public enum ChainVerificationPolicy
    {
        /// <summary>
        /// A chain that ends in a root this machine does not trust is accepted.
        /// </summary>
        VerificationTypeUntrustedRoot
    }

    public class SecurityException : Exception
    {
        public SecurityException(string message) : base(message)
        {
        }
    }

    public static class DebugHelper
    {
        public static void Warning(string message)
        {
            Trace.WriteLine("Warning: " + message);
        }
    }

    public static class ParameterValidation
    {
        public static void CheckNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }

    /// <summary>
    /// One signer of a CMS: its certificate chain, signer first and its issuer at index 1.
    /// </summary>
    public class CMSEventArgs : EventArgs
    {
        public X509Certificate2[] chain;
        public SignerInfo signer;

        public CMSEventArgs(X509Certificate2[] chain, SignerInfo signer)
        {
            this.chain = chain;
            this.signer = signer;
        }
    }

    public static class CertificateChecker
    {
        /// <summary>
        /// Builds the chain of cert with the extra certificates available, at the given time and
        /// without a revocation check. Returns it leaf first; when no valid chain exists, throws
        /// SecurityException if throwOnError, else returns null.
        /// </summary>
        public static X509Certificate2[] ValidateCertificateChain(X509Certificate2 cert, X509Certificate2Collection extra,
            DateTime at, ChainVerificationPolicy policy, bool throwOnError)
        {
            using (X509Chain chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationTime = at;
                if (extra != null)
                {
                    chain.ChainPolicy.ExtraStore.AddRange(extra);
                }
                if (policy == ChainVerificationPolicy.VerificationTypeUntrustedRoot)
                {
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                }
                if (!chain.Build(cert))
                {
                    if (throwOnError)
                    {
                        throw new SecurityException("Certificate chain of " + cert.Subject + " is not valid: " +
                            string.Join(", ", chain.ChainStatus.Select(s => s.StatusInformation.Trim())));
                    }
                    return null;
                }
                return chain.ChainElements.Cast<X509ChainElement>().Select(e => e.Certificate).ToArray();
            }
        }
    }

    /// <summary>
    /// Checks a CMS signed-data structure (RFC 5652): each signature, then each signer's chain,
    /// handing every signer to SpecificAnalysis for the caller's own checks.
    /// </summary>
    public class RFC5652Checker
    {
        private X509Certificate2 master;

        public event EventHandler<CMSEventArgs> SpecificAnalysis;

        public RFC5652Checker(X509Certificate2 master)
        {
            this.master = master;
        }

        public void ValidateCMS(SignedCms signedCms, byte[] cmsdata, ChainVerificationPolicy policy, X509Certificate2Collection extra)
        {
            signedCms.Decode(cmsdata);
            foreach (SignerInfo signer in signedCms.SignerInfos)
            {
                // Signature only: the chain is built below under the caller's policy.
                signer.CheckSignature(true);

                X509Certificate2Collection col = new X509Certificate2Collection();
                col.AddRange(signedCms.Certificates);
                if (extra != null)
                {
                    col.AddRange(extra);
                }
                if (master != null)
                {
                    col.Add(master);
                }
                X509Certificate2[] chain = CertificateChecker.ValidateCertificateChain(signer.Certificate, col,
                    DateTime.Now, policy, true);
                SpecificAnalysis?.Invoke(this, new CMSEventArgs(chain, signer));
            }
        }
    }
}

namespace Org.Zallanex.Crypto.DER
{
}

namespace Org.Zallanex.Crypto.DER.OID
{
}
