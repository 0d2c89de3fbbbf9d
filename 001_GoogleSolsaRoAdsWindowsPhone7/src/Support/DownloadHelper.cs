using System;
using System.IO;
using System.Threading;
using System.Net;
using System.Collections.Generic;

namespace Google.SolsaRo.Ads.WindowsPhone7.Support
{
    // ////////////////////////////////////////////////////////////////////
    //
    // DownloadHelper
    //
    // ////////////////////////////////////////////////////////////////////
    internal sealed class DownloadHelper
    {
        private string _Url;
        private Action<HttpWebResponse, Dictionary<string, string>> _Handler;
        private Dictionary<string, string> _Headers;
        /// <summary>
        /// Redirect hops still allowed. DownloadUrl starts it at 10, and each followed redirect
        /// passes on one less.
        /// </summary>
        private int _DepthRemaining;

        // Private Constructor
        private DownloadHelper(string url, Action<HttpWebResponse, Dictionary<string, string>> handler, Dictionary<string, string> headers, int depthRemaining)
        {
            if (url == null) throw new ArgumentNullException("url");
            if (url == String.Empty) throw new ArgumentException("Url can not be empty", "url");

            _Url = url;
            _Handler = handler;
            // A null dictionary starts a new collection. Redirect hops pass the parent's
            // dictionary, so headers from every hop gather in one instance.
            _Headers = headers != null ? headers : new Dictionary<string, string>();
            _DepthRemaining = depthRemaining;
        }

        // Start Execution
        private void Run()
        {
            // Short-Circuit for Design Mode
            if (Helper.IsInDesignMode) return;

            // Initialize Request
            var Request = (HttpWebRequest)WebRequest.Create(_Url);
            Request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows Phone OS 7.0; Trident/3.1; IEMobile/7.0) SolsaRo;Octagon";
            // Redirects are followed by hand so that each hop's headers can be copied into the
            // shared dictionary.
            Request.AllowAutoRedirect = false;

            // Request Asynchronous Response
            Request.BeginGetResponse((IAsyncResult AsyncResult) =>
            {
                // Hide WebResponse Exceptions
                HttpWebResponse Response;
                try
                {
                    // Obtain Response
                    Response = (HttpWebResponse)Request.EndGetResponse(AsyncResult);
                }
                catch (WebException Ex)
                {
                    // A WebException for an HTTP error status can still carry the response, so a
                    // 4xx or 5xx reply goes on to the handler as a success would.
                    Response = (HttpWebResponse)Ex.Response;
                }

                // With no HTTP response at all (no network, refused, timed out) the handler gets
                // null, so it still learns of the failure and a blocking caller resumes.
                if (Response == null)
                {
                    if (_Handler != null) _Handler(null, _Headers);
                    return;
                }

                try
                {
                    // Process Response
                    Response.GetResponseStream();

                    // Create Result
                    foreach (string HeaderName in Response.Headers.AllKeys)
                    {
                        // A header name seen on a later hop overwrites the value from an earlier
                        // hop.
                        _Headers[HeaderName] = Response.Headers[HeaderName];
                    }

                    // Process Redirect: while hops remain, the next hop takes over and this
                    // response does not reach the handler; with none left it is the final one. A
                    // relative Location is taken against this hop's URL.
                    if ((int)Response.StatusCode >= 300 && (int)Response.StatusCode < 400 && _DepthRemaining > 0)
                    {
                        (new DownloadHelper(new Uri(new Uri(_Url), Response.Headers["Location"]).ToString(), _Handler, _Headers, _DepthRemaining - 1)).Run();
                        return;
                    }

                    // Invoke Handler
                    if (_Handler != null) _Handler(Response, _Headers);
                }
                finally
                {
                    // The handler has already returned by this point. It must finish with the
                    // response inside the callback, because the response is disposed here.
                    ((IDisposable)Response).Dispose();
                }
            }, null);
        }

        // Download a URL
        internal static void DownloadUrl(string url, bool block)
        {
            // The empty handler is still needed because the wrapper in the main overload sets the
            // wait event.
            DownloadUrl(url, block, delegate(HttpWebResponse response, Dictionary<string, string> headers) { });
        }

        // Download a URL
        internal static void DownloadUrl(string url, bool block, Action<HttpWebResponse> handler)
        {
            DownloadUrl(url, block, delegate(HttpWebResponse response, Dictionary<string, string> headers) { handler(response); });
        }

        // Download a URL
        internal static void DownloadUrl(string url, bool block, Action<HttpWebResponse, Dictionary<string, string>> handler)
        {
            // Create Synchronization Event
            AutoResetEvent ResponseComplete = new AutoResetEvent(false);

            // Create Thread
            (new Thread(new DownloadHelper(url, delegate(HttpWebResponse response, Dictionary<string, string> headers)
            {
                // The event is set before the handler runs, so a blocking caller may resume while
                // the handler is still running.
                ResponseComplete.Set();
                if (!block) ResponseComplete.Close();
                if (handler != null) handler(response, headers);
            }, null, 10).Run)).Start();

            // Wait for Response; the side that uses the event last closes it.
            if (block) { ResponseComplete.WaitOne(); ResponseComplete.Close(); }
        }
    }
}
