using Calabash.Common;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace manager.Tests
{
    /// <summary>Serves the stand-in link server's files on 127.0.0.1; a missing file answers 404.</summary>
    sealed class LinkServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server");
        /// <summary>
        /// Bumped only after the response is closed, so a test that sees 1 knows the first answer
        /// has already gone out.
        /// </summary>
        public int Requests;

        public LinkServer()
        {
            Url = $"http://127.0.0.1:{FreePort.FindNextAvailableTCPPort(41000)}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    // The leading slash is trimmed because Path.Combine discards root when its
                    // second argument is rooted; "/obstoolsinfo/ad.png" becomes
                    // root\obstoolsinfo\ad.png.
                    var file = Path.Combine(root, context.Request.Url.AbsolutePath.TrimStart('/'));
                    if (File.Exists(file))
                    {
                        // The link JSON names the stand-in server's own address; it is pointed at this one.
                        var bytes = file.EndsWith(".json")
                            ? Encoding.UTF8.GetBytes(File.ReadAllText(file).Replace("http://127.0.0.1:8000/", Url))
                            : File.ReadAllBytes(file);
                        // The length is set before writing so the client gets a fixed-length body.
                        context.Response.ContentLength64 = bytes.Length;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    else context.Response.StatusCode = 404;
                    // Sends the response in both branches, so a 404 goes out with an empty body.
                    context.Response.Close();
                    Interlocked.Increment(ref Requests);
                }
            });
        }

        public string Url { get; }

        /// <summary>
        /// Closing the listener stops the serving loop; the tests wrap the server in using so the
        /// port is released even when an assert fails.
        /// </summary>
        public void Dispose() => listener.Close();
    }
}
