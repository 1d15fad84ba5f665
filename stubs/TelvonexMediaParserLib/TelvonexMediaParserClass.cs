// Stands in for the Telvonex media parser COM library (TelvonexMediaParserLib), which cannot be had here.
// It opens the device's metadata stream over HTTP(S) and raises one OnMetaDataSample per
// tt:MetadataStream document in the body.

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TelvonexMediaParserLib
{
    public class TelvonexMediaParserClass : TelvonexMediaParser
    {
        private const string DocumentEnd = "</tt:MetadataStream>";

        private readonly object sync = new object();
        private HttpWebRequest request;
        private WebResponse response;
        private int cookie;

        public bool SynchronizeUsingRTCP { get; set; }
        public int NetworkTimeout { get; set; } = 30000;
        public bool ShowLoginDialog { get; set; }
        public int NetworkSecurityFlags { get; set; }
        public string MediaUsername { get; set; }
        public string MediaPassword { get; set; }
        public string MediaURL { get; set; }
        public event ITelvonexMediaParserEvents_OnErrorEventHandler OnError;
        public event ITelvonexMediaParserEvents_OnMetaDataSampleEventHandler OnMetaDataSample;

        public void Connect(out int cookieId, out int numberOfStreams, out object mediaTypeBuffer)
        {
            Close();
            HttpWebRequest webRequest = null;
            WebResponse webResponse;
            try
            {
                webRequest = (HttpWebRequest)WebRequest.Create(MediaURL);
                webRequest.Credentials = new NetworkCredential(MediaUsername, MediaPassword);
                webRequest.ConnectionGroupName = Guid.NewGuid().ToString();
                webRequest.Timeout = NetworkTimeout;
                webRequest.ReadWriteTimeout = NetworkTimeout;
                if ((NetworkSecurityFlags & (int)NETWORK_SECURITY_FLAGS.AMP_ALLOW_UNTRUSTED_SSL_CERTIFICATES) != 0)
                {
                    webRequest.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                }
                lock (sync)
                {
                    request = webRequest;
                }
                webResponse = webRequest.GetResponse();
            }
            catch (Exception ex)
            {
                var webException = ex as WebException;
                var unauthorized = (webException?.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized;
                webException?.Response?.Close();
                if (!IsCurrent(webRequest))
                {
                    throw new COMException("The connection was closed.", (int)AMP_ERROR.AMP_ERROR_ABORTED);
                }
                var error = unauthorized ? AMP_ERROR.AMP_ERROR_UNAUTHORIZED : AMP_ERROR.AMP_ERROR_NETWORK;
                OnError?.Invoke((int)error);
                throw new COMException(ex.Message, (int)error);
            }

            lock (sync)
            {
                if (request == webRequest)
                {
                    response = webResponse;
                    cookieId = ++cookie;
                    numberOfStreams = 1;
                    mediaTypeBuffer = null;
                    return;
                }
            }
            webResponse.Close();
            throw new COMException("The connection was closed.", (int)AMP_ERROR.AMP_ERROR_ABORTED);
        }

        public void Start()
        {
            HttpWebRequest webRequest;
            WebResponse webResponse;
            int cookieId;
            lock (sync)
            {
                if (response == null)
                {
                    throw new COMException("Not connected.", (int)AMP_ERROR.AMP_ERROR_NON_CONNECTED);
                }
                webRequest = request;
                webResponse = response;
                cookieId = cookie;
            }
            new Thread(() => ReadStream(webRequest, webResponse, cookieId)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            Close();
        }

        public void Disconnect()
        {
            Close();
        }

        private void Close()
        {
            HttpWebRequest webRequest;
            WebResponse webResponse;
            lock (sync)
            {
                webRequest = request;
                webResponse = response;
                request = null;
                response = null;
            }
            webRequest?.Abort();
            webResponse?.Close();
        }

        private bool IsCurrent(HttpWebRequest webRequest)
        {
            lock (sync)
            {
                return request == webRequest;
            }
        }

        private void ReadStream(HttpWebRequest webRequest, WebResponse webResponse, int cookieId)
        {
            var error = AMP_ERROR.AMP_ERROR_END_OF_STREAM;
            var clock = Stopwatch.StartNew();
            try
            {
                using (var reader = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8))
                {
                    var buffer = new char[4096];
                    var pending = string.Empty;
                    int count;
                    while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        pending += new string(buffer, 0, count);
                        int end;
                        while ((end = pending.IndexOf(DocumentEnd, StringComparison.Ordinal)) >= 0)
                        {
                            end += DocumentEnd.Length;
                            var document = pending.Substring(0, end).Trim();
                            pending = pending.Substring(end);
                            if (!IsCurrent(webRequest))
                            {
                                return;
                            }
                            var time = (ulong)clock.Elapsed.Ticks;
                            OnMetaDataSample?.Invoke(cookieId, 0, 0, time, time, document);
                        }
                    }
                }
            }
            catch (Exception)
            {
                error = AMP_ERROR.AMP_ERROR_NETWORK;
            }
            finally
            {
                webResponse.Close();
            }
            if (IsCurrent(webRequest))
            {
                OnError?.Invoke((int)error);
            }
        }
    }
}
