// Shared by the stand-ins of outside servers (stubs/YandexDisk, stubs/EvdefenCloud, stubs/RevitServer):
// an HttpListener on 127.0.0.1 that hands each request to the server's handler, plus the JSON and
// query-string plumbing they all use. Nothing here talks to an outside address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Evdefen.Stubs
{
    internal sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener;
        private readonly Action<HttpListenerContext> _handle;

        public int Port { get; private set; }
        /// <summary>"http://127.0.0.1:PORT/", with the trailing slash.</summary>
        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }

        private LocalHttpServer(HttpListener listener, int port, Action<HttpListenerContext> handle)
        {
            _listener = listener;
            Port = port;
            _handle = handle;
            new Thread(Loop) { IsBackground = true, Name = "stub server " + port }.Start();
        }

        /// <summary>Port 0 picks a free port.</summary>
        public static LocalHttpServer Start(int port, Action<HttpListenerContext> handle)
        {
            for (int attempt = 0; ; attempt++)
            {
                int chosen = port > 0 ? port : FreePort();
                var listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + chosen + "/");
                try
                {
                    listener.Start();
                    return new LocalHttpServer(listener, chosen, handle);
                }
                catch (HttpListenerException) when (port == 0 && attempt < 5)
                {
                    listener.Close();
                }
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try { _handle(context); }
            catch (Exception error)
            {
                try { WriteJson(context, 500, new Dictionary<string, object> { { "error", "internal_error" }, { "message", error.Message } }); }
                catch { }
            }
            finally
            {
                try { context.Response.Close(); } catch { }
            }
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }

        /// <summary>
        /// The query of the raw URL, decoded as UTF-8 ('+' is a space). HttpListener's own
        /// QueryString decodes with the system code page on .NET Framework, which breaks Cyrillic.
        /// </summary>
        public static Dictionary<string, string> Query(HttpListenerRequest request)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            string raw = request.RawUrl ?? "";
            int mark = raw.IndexOf('?');
            if (mark < 0) return result;
            foreach (string pair in raw.Substring(mark + 1).Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                result[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return result;
        }

        /// <summary>The path of the raw URL without the query, still escaped.</summary>
        public static string RawPath(HttpListenerRequest request)
        {
            string raw = request.RawUrl ?? "/";
            int mark = raw.IndexOf('?');
            return mark < 0 ? raw : raw.Substring(0, mark);
        }

        public static Dictionary<string, object> ReadJson(HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                if (string.IsNullOrWhiteSpace(text)) return null;
                try { return new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>; }
                catch (ArgumentException) { return null; }
            }
        }

        public static void WriteJson(HttpListenerContext context, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public static object Field(Dictionary<string, object> source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) ? value : null;
        }

        public static string Text(Dictionary<string, object> source, string key)
        {
            object value = Field(source, key);
            return value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>A whole number from a JSON field; 0 when it is absent or not a whole number.</summary>
        public static long Number(Dictionary<string, object> source, string key)
        {
            long value;
            return long.TryParse(Text(source, key), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>ISO 8601 UTC with an offset, as the real services write dates.</summary>
        public static string Iso(DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Keeps a console server running until it is killed (stdin may be closed).</summary>
        public static void WaitForever()
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
