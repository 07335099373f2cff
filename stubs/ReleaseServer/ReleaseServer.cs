// Stand-in for the release server, which can't be had. It publishes the newest <tag>.zip in a
// folder: GET /latest.json answers {"tag": ..., "zip": ...} (404 while the folder holds no
// archive) and GET /<tag>.zip sends the archive.
// Start: mono ReleaseServer.exe PORT FOLDER
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace ReleaseServerStub
{
    public sealed class ReleaseServer : IDisposable
    {
        [DataContract]
        private sealed class Feed
        {
            [DataMember(Name = "tag")] public string Tag;
            [DataMember(Name = "zip")] public string Zip;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        public ReleaseServer(int port, string folder)
        {
            _folder = folder;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch { return; }   // closed
                try { Answer(context); }
                catch (Exception e) { Console.Error.WriteLine(e.Message); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            using (HttpListenerResponse response = context.Response)
            {
                string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'));
                if (name == "latest.json")
                {
                    string newest = Directory.GetFiles(_folder, "*.zip").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                    if (newest == null)
                    {
                        response.StatusCode = 404;
                        return;
                    }
                    string tag = Path.GetFileNameWithoutExtension(newest);
                    Feed feed = new Feed { Tag = tag, Zip = new Uri(context.Request.Url, "/" + Uri.EscapeDataString(tag) + ".zip").AbsoluteUri };
                    response.ContentType = "application/json";
                    using (MemoryStream json = new MemoryStream())
                    {
                        new DataContractJsonSerializer(typeof(Feed)).WriteObject(json, feed);
                        response.ContentLength64 = json.Length;
                        json.WriteTo(response.OutputStream);
                    }
                    return;
                }
                string archive = Path.Combine(_folder, name);
                if (!name.EndsWith(".zip") || name.Contains("/") || !File.Exists(archive))
                {
                    response.StatusCode = 404;
                    return;
                }
                using (FileStream file = File.OpenRead(archive))
                {
                    response.ContentType = "application/zip";
                    response.ContentLength64 = file.Length;
                    file.CopyTo(response.OutputStream);
                }
            }
        }

        public void Dispose() { _listener.Close(); }

        static void Main(string[] args)
        {
            using (new ReleaseServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Publishing the newest archive in " + Path.GetFullPath(args[1])
                    + " at http://127.0.0.1:" + args[0] + "/latest.json");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
