using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ModsCollection.Tests
{
    // Serves the mods API JSON and the zip archives that a test builds, on 127.0.0.1; anything else is 404.
    sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keys are URL paths without the leading slash, such as "repo.zip". Adding a name twice
        /// replaces the earlier body.
        /// </summary>
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        public string Url { get; }

        public TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            _ = ServeAsync();
        }

        public void Add(string name, string text) => files[name] = Encoding.UTF8.GetBytes(text);

        public void AddZip(string name, params (string Path, string Text)[] entries)
        {
            using var stream = new MemoryStream();
            // The archive is disposed before ToArray, because the zip's central directory is
            // written only on dispose; without that the bytes would not be a readable zip.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var (path, text) in entries)
                {
                    // StreamWriter writes each entry's text as UTF-8 by default.
                    using var writer = new StreamWriter(zip.CreateEntry(path).Open());
                    writer.Write(text);
                }
            }
            files[name] = stream.ToArray();
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // After Dispose, GetContextAsync throws and the loop returns instead of faulting.
                try { context = await listener.GetContextAsync(); } catch { return; }

                // "/repo.zip" becomes "repo.zip" for the lookup; any query string is not part of
                // AbsolutePath.
                if (files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
                {
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    // Unknown paths get a 404 with an empty body, which the tests use to make the
                    // API download fail.
                    context.Response.StatusCode = 404;
                }
                // Closing sends the response and ends the request; the loop then waits for the
                // next one.
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
