/*
 * Serves files from a root folder over HTTP on 127.0.0.1. setPort starts the listener and an
 * accept thread, which passes each request to the thread pool. For a GET of an .mp4 path the seek
 * delegate runs before the file lookup, so it can create the file first. Missing files and non-GET
 * requests get a 404 response.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace PocketCloudAgent
{
    /// <summary>
    /// Small web server for the video segments: before an .mp4 is served, the seek delegate is
    /// called with its path so that the segment can be made.
    /// </summary>
    public class TalnerelWebServerHelper
    {
        public delegate int SeekVideoDelegate(String uri);

        private SeekVideoDelegate seekDelegate;
        private HttpListener listener = null;
        private String rootPath = "";

        public TalnerelWebServerHelper(SeekVideoDelegate seekdelegate)
        {
            seekDelegate = seekdelegate;
        }

        public void setPort(String port)
        {
            listener = new HttpListener();
            // Binds only the loopback address; HttpListener requires the trailing '/'.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(new ThreadStart(ListenThread)).Start();
        }

        public void set_option(String name, String value)
        {
            if (name == "root")
            {
                rootPath = value;
            }
        }

        /// <summary>
        /// Stopping ends IsListening, and the blocked GetContext throws, which ends the accept
        /// loop.
        /// </summary>
        public void stop_webserver()
        {
            listener.Stop();
        }

        private void ListenThread()
        {
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ServeRequest), context);
                }
                catch (System.Exception e)
                {
                    Utility.LogMessage("TalnerelWebServerHelper: " + e.Message);
                }
            }
        }

        private void ServeRequest(Object parameter)
        {
            HttpListenerContext context = (HttpListenerContext)parameter;
            try
            {
                String uri = context.Request.Url.AbsolutePath;
                bool get = context.Request.HttpMethod == "GET";
                if (get && uri.EndsWith(".mp4"))
                {
                    // The return value is ignored, and whether the file exists is checked only
                    // afterwards.
                    seekDelegate(uri);
                }
                // The path is unescaped and its leading '/' trimmed so that Path.Combine keeps it
                // under the root; for example, "/seg%201.mp4" becomes "seg 1.mp4".
                String file = Path.Combine(rootPath, Uri.UnescapeDataString(uri).TrimStart('/'));
                if (get && File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    context.Response.ContentType = uri.EndsWith(".mp4") ? "video/mp4" : "application/octet-stream";
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            catch (System.Exception e)
            {
                Utility.LogMessage("TalnerelWebServerHelper: " + e.Message);
            }
            // Runs after both success and failure, so the client always gets a closed response.
            context.Response.Close();
        }
    }
}
