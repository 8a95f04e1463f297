// Stand-in for CappCentral, the outside service that hands out config sets, app (add-in) versions
// and resources to the updater. It answers the REST calls that UpdateDownloader makes
// (POST api/v1/configs, api/v1/app, api/v1/resource) on 127.0.0.1, serving from folders:
//   ROOT/configs/<ConfigKey, or App when no key is sent>/   a whole config set
//   ROOT/apps/<App>-v<version>/                             an installable app; the highest version is served
//   ROOT/resources/<App>_<suffix>/<file>                    a resource; the highest-named folder is served
// The Id is the folder's hash as the updater computes it for its own install, and the payload is the
// folder in the library's directory format, cut into chunks of base64 when large.
// Start: mono CappCentral.exe ROOT [PORT]   (PORT defaults to 18080)
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using DraleLio.Utils.Configuration;
using DraleLio.Utils.Files;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Stubs.CappCentral
{
    public class CappCentralStandIn
    {
        public const int ChunkChars = 1000000;

        private readonly string _root;
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, string> _payloadsById = new ConcurrentDictionary<string, string>();
        private static readonly string[] _ignorePatterns = new UpdaterIgnorePatterns().Get();

        /// <summary>
        /// A download chunk whose answers are cut off after their first byte, as by a network
        /// error (0: none).
        /// </summary>
        public int DropChunk { get; set; }

        public CappCentralStandIn(string root, int port)
        {
            _root = root;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            var server = new CappCentralStandIn(Path.GetFullPath(args[0]), args.Length > 1 ? int.Parse(args[1]) : 18080);
            server.Start();
            Console.WriteLine($"CappCentral stand-in serving {args[0]}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnContext, null);
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return; // stopped
            }
            Answer(context);
        }

        public void Stop() => _listener.Close();

        private void Answer(HttpListenerContext context)
        {
            var kind = context.Request.Url.AbsolutePath.TrimEnd('/').Split('/').Last();
            string json;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                json = reader.ReadToEnd();
            var request = json.ToObjectFromJson<GetAppRequestMessage>();
            if (DropChunk > 0 && request?.ChunkNumber == DropChunk && !request.ReturnLatestIdOnly)
            {
                Console.WriteLine($"POST {context.Request.Url.AbsolutePath} chunk={request.ChunkNumber} -> dropped");
                context.Response.ContentLength64 = 100;
                context.Response.OutputStream.Write(new byte[1], 0, 1);
                context.Response.Abort();
                return;
            }

            var dir = request == null ? null : GetServedDir(kind, request);
            var response = dir == null ? null : GetResponse(kind, dir, request);
            Console.WriteLine($"POST {context.Request.Url.AbsolutePath} App={request?.App} Version={request?.Version} ConfigKey={request?.ConfigKey} CurrentId={request?.CurrentId} check={request?.ReturnLatestIdOnly} chunk={request?.ChunkNumber}"
                              + (response == null ? " -> 404" : $" -> Id={response.Id} chunk {response.ChunkNumber}/{response.NumberOfChunks}"));

            context.Response.StatusCode = response == null ? 404 : 200;
            var bytes = Encoding.UTF8.GetBytes(response?.ToJson() ?? "");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The folder served for the request, or null when there is none.
        /// </summary>
        private string GetServedDir(string kind, GetAppRequestMessage request)
        {
            switch (kind)
            {
                case "configs":
                    var configSet = Path.Combine(_root, "configs", request.ConfigKey.IsNotWhite() ? request.ConfigKey : request.App ?? "");
                    return Directory.Exists(configSet) ? configSet : null;
                case "app":
                    return GetDirs("apps", request.App + "-v*")
                        .OrderByDescending(d => Version.TryParse(d.Substring(d.LastIndexOf("-v") + 2), out var v) ? v : new Version())
                        .FirstOrDefault();
                case "resource":
                    return GetDirs("resources", request.App + "_*").OrderByDescending(d => d).FirstOrDefault();
            }
            return null;
        }

        private string[] GetDirs(string folder, string pattern)
        {
            var dir = Path.Combine(_root, folder);
            return Directory.Exists(dir) ? Directory.GetDirectories(dir, pattern) : new string[0];
        }

        /// <summary>
        /// A check gets the Id alone; a download gets the payload, or the asked-for chunk of it.
        /// Config sets are packed from inside their folder, apps and resources with their folder.
        /// </summary>
        private GetAppResponseMessage GetResponse(string kind, string dir, GetAppRequestMessage request)
        {
            var response = new GetAppResponseMessage { Id = DirectoryOperations.GetMD5HashAsBase64String(dir, _ignorePatterns) };
            if (request.ReturnLatestIdOnly)
                return response;

            var payload = _payloadsById.GetOrAdd(response.Id + dir, _ =>
            {
                var file = Path.GetTempFileName();
                try
                {
                    if (kind == "configs")
                        DirectoryOperations.CompressDirectory(dir, file);
                    else
                        DirectoryOperations.CompressDirectory(Path.GetDirectoryName(dir), file, dir + "/");
                    return Convert.ToBase64String(File.ReadAllBytes(file));
                }
                finally
                {
                    File.Delete(file);
                }
            });

            response.NumberOfChunks = (payload.Length + ChunkChars - 1) / ChunkChars;
            response.ChunkNumber = Math.Max(1, Math.Min(request.ChunkNumber, response.NumberOfChunks));
            var start = (response.ChunkNumber - 1) * ChunkChars;
            response.GZippedDirBase64 = payload.Substring(start, Math.Min(ChunkChars, payload.Length - start));
            return response;
        }

        /// <summary>
        /// The updater's own ignore patterns for its folder hashes.
        /// </summary>
        private class UpdaterIgnorePatterns : UpdateDownloader
        {
            internal string[] Get() => IgnorePatterns;
        }
    }
}
