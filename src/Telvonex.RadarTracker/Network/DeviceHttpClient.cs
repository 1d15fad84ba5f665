/*
 * Sends one authenticated GET to a device and returns the body text, turning each kind of failure
 * into a specific exception. GetBaseUri picks the scheme and port from the device's security
 * flags. GetStringAsync builds a fresh handler and client per call, records certificate rejection
 * in the validation callback, reads the body, and then maps the status code.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Telvonex.RadarTracker.Network
{
    /// <summary>
    ///     HTTP GET requests to a device, with its failures turned into the Network exceptions.
    /// </summary>
    internal static class DeviceHttpClient
    {
        public static Uri GetBaseUri(Device device)
        {
            // With the Https flag set, the base uses https and HttpsPort; otherwise it uses http
            // and HttpPort. Only the host and port form the base.
            return device.SecurityOptions.HasFlag(SecurityFlags.Https)
                ? new Uri("https://" + device.Host + ":" + device.HttpsPort)
                : new Uri("http://" + device.Host + ":" + device.HttpPort);
        }

        public static async Task<string> GetStringAsync(Uri uri, ICredentials credentials, CancellationToken ct)
        {
            // Set inside the handshake callback so that the catches below can tell a rejected
            // certificate from other request failures.
            var certificateRejected = false;
            // PreAuthenticate lets later requests on this handler send credentials without waiting
            // for a challenge.
            var handler = new HttpClientHandler
            {
                Credentials = credentials,
                PreAuthenticate = true,
                ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                {
                    certificateRejected = !CertificateValidationService.Callback(request, certificate, chain, errors);
                    return !certificateRejected;
                }
            };

            using (var client = new HttpClient(handler))
            {
                HttpResponseMessage response;
                string content;
                try
                {
                    response = await client.GetAsync(uri, ct).ConfigureAwait(false);
                    // The body is read before the status check, so error responses are downloaded
                    // in full too.
                    content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation through the caller's token propagates unchanged; a cancellation
                    // not tied to the token falls to the generic catch.
                    throw;
                }
                catch (Exception e) when (certificateRejected)
                {
                    // This catch must come before the generic one, or rejected certificates would
                    // surface as ConnectionException.
                    throw new TrustException("The certificate of " + uri.Host + " is not trusted", e);
                }
                catch (Exception e)
                {
                    throw new ConnectionException("Request to " + uri.Host + " failed: " + e.Message, e);
                }

                using (response)
                {
                    var message = "Request " + uri.AbsolutePath + " to " + uri.Host + " answered " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    // A response such as "Request /x to host answered 401 Unauthorized" becomes
                    // AuthenticationException, and 403 and 404 get their own types.
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            throw new AuthenticationException(message);
                        case HttpStatusCode.Forbidden:
                            throw new AuthorizationException(message);
                        case HttpStatusCode.NotFound:
                            throw new NotFoundException(message);
                    }

                    // Any other non-2xx code, such as 500, becomes ConnectionException, and a 2xx
                    // response returns the body.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new ConnectionException(message);
                    }
                }

                return content;
            }
        }
    }
}
