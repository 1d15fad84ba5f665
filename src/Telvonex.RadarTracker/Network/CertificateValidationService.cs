/*
 * Accepts a server certificate that has no policy errors, or any certificate while
 * AllowUntrustedCertificates is set. The flag is read again at each handshake.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Telvonex.RadarTracker.Configuration;

namespace Telvonex.RadarTracker.Network
{
    public static class CertificateValidationService
    {
        public static bool Callback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None || UserSettings.Parameters.AllowUntrustedCertificates;
        }
    }
}
