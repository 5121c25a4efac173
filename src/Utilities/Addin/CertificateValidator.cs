/*
 * Decides whether an executable's Authenticode signing certificate chains to a trusted root. On
 * any refusal it logs the reason and returns false rather than throwing.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Evritra.Voice.Common;

namespace Evritra.Voice.Utilities.Addin
{
    public class CertificateValidator
    {
        private static readonly string ClassName = "CertificateValidator";

        public static CertificateValidator Instance { get; } = new CertificateValidator();

        private CertificateValidator()
        {
        }

        /// <summary>
        /// True only when the file carries an Authenticode signature whose certificate chain builds
        /// to a trusted root; revocation is not checked.
        /// </summary>
        public bool CertificateValidate(string exePath)
        {
            try
            {
                // CreateFromSignedFile throws when the file has no signature or cannot be read;
                // the catch below reports that as false.
                var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(exePath));
                using (var chain = new X509Chain())
                {
                    // With revocation checking off, the result does not depend on revocation lists
                    // or network access.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    // Build returns false for a self-signed certificate whose root is in no
                    // trusted store, as the tests show before and after trusting one.
                    if (chain.Build(certificate))
                    {
                        return true;
                    }
                    Logger.Instance.Info(ClassName, nameof(CertificateValidate), "Failed, untrusted certificate " + certificate.Subject + " on " + exePath);
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Info(ClassName, nameof(CertificateValidate), "Failed, no valid signature on " + exePath + ". exception=" + e.Message);
                return false;
            }
        }
    }
}
