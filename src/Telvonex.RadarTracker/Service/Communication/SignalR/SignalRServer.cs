/*
 * Runs the client HTTP interface. Start opens an HttpListener on the configured URL, and one
 * background thread takes requests one at a time. Each request's path, made relative to the URL's
 * path, goes to a snapshot of the registered ServiceCommunication listeners. Status and XML answer
 * are then written back. Stop clears the listener field before closing it, so the serving thread
 * can tell a deliberate stop from a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarTracker.Configuration;

namespace Telvonex.RadarTracker.Service.Communication.SignalR
{
    /// <summary>
    ///     The client interface: a plain HTTP server (no SignalR server package for .NET Framework can be had here).
    ///     Each request goes to every registered <see cref="ServiceCommunication" />.
    /// </summary>
    public class SignalRServer
    {
        /// <summary>
        /// Shared by all listeners; every access locks the list itself.
        /// </summary>
        internal static readonly List<ServiceCommunication> Listeners = new List<ServiceCommunication>();

        /// <summary>
        /// The listener currently in use, or null after Stop; Serve compares its own listener with
        /// it.
        /// </summary>
        private HttpListener httpListener;

        public void Start()
        {
            var url = UserSettings.Parameters.ServiceUrl;
            // The URL's path is later cut from request paths: with "/radar/" a request for
            // "/radar/status" dispatches "status".
            var basePath = new Uri(url).AbsolutePath;
            var listener = new HttpListener();
            // HttpListener only accepts prefixes that end in a slash, so the configured URL must
            // end in one.
            listener.Prefixes.Add(url);
            listener.Start();
            // The field is set before the thread starts; the thread gets its own reference so it
            // can compare after Stop.
            httpListener = listener;
            new Thread(() => Serve(listener, basePath)) { IsBackground = true, Name = "Client interface" }.Start();
            Log.Info("Client interface listening on " + url);
        }

        public void Stop()
        {
            // Requires a prior Start. Clearing the field before Close makes the GetContext
            // exception in Serve count as a requested stop, which is not logged.
            var listener = httpListener;
            httpListener = null;
            listener.Close();
            Log.Info("Client interface stopped");
        }

        private void Serve(HttpListener listener, string basePath)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Blocks until a request arrives; closing the listener makes this throw and
                    // ends the thread.
                    context = listener.GetContext();
                }
                catch (Exception ex)
                {
                    if (listener == httpListener)
                    {
                        Log.Error("Client interface failed.", ex);
                    }

                    return;
                }

                try
                {
                    // Requests are handled one at a time on this thread, so a slow event handler
                    // delays every later request.
                    Answer(context, basePath);
                }
                catch (Exception ex)
                {
                    // A failure in one request is logged and the loop goes on serving.
                    Log.Error("Could not answer client request " + context.Request.Url, ex);
                }
            }
        }

        private static void Answer(HttpListenerContext context, string basePath)
        {
            var request = context.Request;
            if (request.HttpMethod == "POST" && request.Headers["Content-Length"] == null && !request.HasEntityBody)
            {
                // Mono has already answered 411 Length Required (as HTTP.sys does) and closed the response, yet hands the request on.
                return;
            }

            var answer = new XElement("Groups");
            // Stays 503 when no listener is registered, since the loop below then never runs.
            var status = HttpStatusCode.ServiceUnavailable;
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    body = reader.ReadToEnd();
                }

                // A path outside the base path becomes "", which every listener answers with 404.
                var path = request.Url.AbsolutePath.StartsWith(basePath) ? request.Url.AbsolutePath.Substring(basePath.Length) : "";
                ServiceCommunication[] listeners;
                lock (Listeners)
                {
                    // A copy is taken so handlers run without the lock held, and registering or
                    // unregistering meanwhile cannot disturb the loop.
                    listeners = Listeners.ToArray();
                }

                foreach (var listener in listeners)
                {
                    // For GET, each listener appends its groups to the same answer element, and
                    // the status sent is the last listener's.
                    status = listener.Dispatch(request.HttpMethod, path, request.QueryString["id"], body, answer);
                    if ((int)status >= 400)
                    {
                        // Stops at the first status of 400 or above; listeners before it have
                        // already raised their events.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Client request " + request.HttpMethod + " " + request.Url + " failed.", ex);
                // An exception from a handler or from reading the body is answered with 500.
                status = HttpStatusCode.InternalServerError;
            }

            var response = context.Response;
            try
            {
                response.StatusCode = (int)status;
                // Only a 200 carries a body; 204 and error replies are sent empty.
                if (status == HttpStatusCode.OK)
                {
                    var content = Encoding.UTF8.GetBytes(answer.ToString(SaveOptions.DisableFormatting));
                    response.ContentType = "application/xml; charset=utf-8";
                    response.ContentLength64 = content.Length;
                    response.OutputStream.Write(content, 0, content.Length);
                }
            }
            finally
            {
                // Closing in finally sends the reply even if setting it up fails.
                response.Close();
            }
        }
    }
}
