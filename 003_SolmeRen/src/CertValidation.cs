/*
 * Checks the TLS certificate served at the auto-update address from ProxyHelper. Each public
 * method makes its own web request and disposes the response at once, since only the connection
 * matters, then reads the server certificate kept on the request's ServicePoint. IsValidCert
 * builds an X509Chain with online revocation checking and returns whether the build succeeded.
 * GetChainData builds a chain and returns a text report of its policy and of each element. The two
 * methods share no state, and each returns false or an empty string when no certificate was
 * recorded.
 */
using System;
using System.Net;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using SOLROTIA.ControlServer.ProxyWrapper;


namespace SolmeRen
{
    class CertValidation
    {
        public static bool IsValidCert()
        {
            // WebRequest.Create picks the request type from the address scheme, and the cast with
            // as yields null for anything that is not an HttpWebRequest.
            HttpWebRequest request = WebRequest.Create(ProxyHelper.AutoUpdateAddress) as HttpWebRequest;

            // The body is not read; getting and disposing the response completes the connection so
            // ServicePoint.Certificate is filled in, and a failed connection or error status
            // throws out of the method.
            using (request.GetResponse())
            {
            }

            if( request.ServicePoint.Certificate != null)
            {
                // Wrapping the X509Certificate in X509Certificate2 gives the type that
                // X509Chain.Build takes.
                X509Certificate2 cert = new X509Certificate2(request.ServicePoint.Certificate);

                X509Chain chain = new X509Chain();
                // Online mode makes Build fetch revocation data over the network, so a revoked
                // certificate or a revocation check that cannot complete makes Build return false
                // under the default verification flags.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                // Build returns true only when the chain reaches a trusted root and passes every
                // policy check.
                bool chainIsValid = chain.Build(cert);
                return chainIsValid;
            }
            return false;
        }

        public static string GetChainData()
        {
            StringBuilder sb = new StringBuilder();

            HttpWebRequest request = WebRequest.Create(ProxyHelper.AutoUpdateAddress) as HttpWebRequest;

            using (request.GetResponse())
            {
            }

            if (request.ServicePoint.Certificate != null)
            {
                X509Certificate2 cert = new X509Certificate2(request.ServicePoint.Certificate);

                X509Chain chain = new X509Chain();
                // The Build result is not used; the report is read from the chain's policy, status
                // and element collections afterwards.
                chain.Build(cert);

                sb.AppendFormat("Chain Information");
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                sb.AppendFormat("Chain revocation flag: {0}", chain.ChainPolicy.RevocationFlag);
                sb.AppendFormat("Chain revocation mode: {0}", chain.ChainPolicy.RevocationMode);
                sb.AppendFormat("Chain verification flag: {0}", chain.ChainPolicy.VerificationFlags);
                sb.AppendFormat("Chain verification time: {0}", chain.ChainPolicy.VerificationTime);
                sb.AppendFormat("Chain status length: {0}", chain.ChainStatus.Length);
                sb.AppendFormat("Chain application policy count: {0}", chain.ChainPolicy.ApplicationPolicy.Count);
                sb.AppendFormat("Chain certificate policy count: {0} {1}", chain.ChainPolicy.CertificatePolicy.Count, Environment.NewLine);

                //Output chain element information.
                sb.AppendFormat("Chain Element Information");
                sb.AppendFormat("Number of chain elements: {0}",chain.ChainElements.Count);
                sb.AppendFormat("Chain elements synchronized? {0} {1}", chain.ChainElements.IsSynchronized, Environment.NewLine);

                // Elements run from the server certificate up toward the root, one for each
                // certificate Build placed in the chain.
                foreach (X509ChainElement element in chain.ChainElements)
                {
                    sb.AppendFormat("Element issuer name: {0}", element.Certificate.Issuer);
                    sb.AppendFormat("Element certificate valid until: {0}", element.Certificate.NotAfter);
                    // Verify runs its own chain check on this one certificate, so its answer can
                    // differ from the overall build.
                    sb.AppendFormat("Element certificate is valid: {0}", element.Certificate.Verify());
                    sb.AppendFormat("Element error status length: {0}", element.ChainElementStatus.Length);
                    sb.AppendFormat("Element information: {0}", element.Information);
                    sb.AppendFormat("Number of element extensions: {0}{1}", element.Certificate.Extensions.Count, Environment.NewLine);

                    // Per-element status codes and their text are appended only when the chain as
                    // a whole reports more than one status entry.
                    if (chain.ChainStatus.Length > 1)
                    {
                        for (int index = 0; index < element.ChainElementStatus.Length; index++)
                        {
                            sb.AppendFormat(element.ChainElementStatus[index].Status.ToString());
                            sb.AppendFormat(element.ChainElementStatus[index].StatusInformation);
                        }
                    }
                }   // foreach (X509ChainElement element in chain.ChainElements)
            }   // if (request.ServicePoint.Certificate != null)

            // This is empty when the ServicePoint recorded no certificate.
            return sb.ToString();
        }
    }
}
