// Stand-in for the back-office HTTP API ("Gartatro"/"JalvoTix" in the code): an in-memory store of
// JSON documents keyed by the path after "/api/", served over plain http on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backoffice;

public sealed class BackofficeServer : IDisposable
{
    /// <summary>The seed shipped beside the assembly.</summary>
    public static string DefaultSeedPath { get; } =
        Path.Combine(Path.GetDirectoryName(typeof(BackofficeServer).Assembly.Location)!, "backoffice-seed.json");

    private const string ArticuloPrefix = "ElementoGestion/Articulo/";
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private readonly string _apiKey;
    private readonly string _seedPath;
    private readonly object _gate = new();
    // Insertion order is kept so that ".../all" lists documents in the order they were stored.
    private readonly Dictionary<string, JsonObject> _documents = new(StringComparer.Ordinal);
    private readonly List<string> _order = new();
    private HttpListener? _listener;
    private Thread? _loop;

    /// <param name="port">Port on 127.0.0.1; 0 picks a free one (read it back from <see cref="Port"/>).</param>
    /// <param name="apiKey">The only <c>api_key</c> accepted.</param>
    /// <param name="seedPath">Seed file; null for <see cref="DefaultSeedPath"/>.</param>
    public BackofficeServer(int port, string apiKey, string? seedPath = null)
    {
        Port = port;
        _apiKey = apiKey;
        _seedPath = seedPath ?? DefaultSeedPath;
    }

    public int Port { get; private set; }

    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    public void Start()
    {
        LoadSeed();
        if (Port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        _listener = new HttpListener();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _loop = new Thread(Listen) { IsBackground = true, Name = "Backoffice" };
        _loop.Start();
    }

    public void Stop()
    {
        var listener = _listener;
        _listener = null;
        if (listener is null)
        {
            return;
        }

        try
        {
            listener.Close();
        }
        catch (ObjectDisposedException)
        {
        }

        _loop?.Join(TimeSpan.FromSeconds(5));
    }

    public void Dispose() => Stop();

    private void LoadSeed()
    {
        var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        var seed = JsonNode.Parse(File.ReadAllText(_seedPath, Utf8), documentOptions: options)!.AsObject();
        lock (_gate)
        {
            _documents.Clear();
            _order.Clear();
            foreach (var (key, document) in seed.ToList())
            {
                seed.Remove(key);
                Store(key, document!.AsObject());
            }
        }
    }

    private void Listen()
    {
        while (_listener is { } listener)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception) when (_listener is null)
            {
                return;
            }
            catch (HttpListenerException)
            {
                continue;
            }

            ThreadPool.QueueUserWorkItem(_ => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        int status;
        string? body;
        try
        {
            (status, body) = Handle(context.Request);
        }
        catch (Exception ex)
        {
            (status, body) = (500, ex.Message);
        }

        try
        {
            var response = context.Response;
            response.StatusCode = status;
            if (body is not null && status != 204)
            {
                var bytes = Utf8.GetBytes(body);
                response.ContentType = body.StartsWith("{", StringComparison.Ordinal) || body.StartsWith("[", StringComparison.Ordinal)
                    ? "application/json; charset=utf-8"
                    : "text/plain; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                response.ContentLength64 = 0;
            }

            response.Close();
        }
        catch (Exception)
        {
            // The client went away; nothing to answer.
        }
    }

    private (int Status, string? Body) Handle(HttpListenerRequest request)
    {
        // The raw target keeps percent-encoded segments (an EAN with "/" arrives as "%2F").
        var raw = request.RawUrl ?? "/";
        var queryStart = raw.IndexOf('?');
        var path = queryStart < 0 ? raw : raw.Substring(0, queryStart);
        var query = ParseQuery(queryStart < 0 ? string.Empty : raw.Substring(queryStart + 1));

        if (!query.TryGetValue("api_key", out var key) || !string.Equals(key, _apiKey, StringComparison.Ordinal))
        {
            return (401, "api_key ausente o incorrecta");
        }

        // Whatever base path precedes "/api/" (e.g. "/ViewOffice") is ignored.
        var apiAt = path.IndexOf("/api/", StringComparison.Ordinal);
        var documentKey = apiAt < 0 ? string.Empty : path.Substring(apiAt + 5).Trim('/');
        if (documentKey.Length == 0)
        {
            return (404, "Ruta desconocida");
        }

        var method = request.HttpMethod.ToUpperInvariant();
        if (documentKey == "all" || documentKey.EndsWith("/all", StringComparison.Ordinal))
        {
            if (method != "GET")
            {
                return (405, "Solo GET en .../all");
            }

            var limit = query.TryGetValue("limit", out var limitText) && int.TryParse(limitText, out var parsedLimit) ? parsedLimit : 0;
            return (200, List(documentKey.Substring(0, documentKey.Length - 3), limit));
        }

        documentKey = NormaliseArticulo(documentKey, method);
        lock (_gate)
        {
            switch (method)
            {
                case "GET":
                    return _documents.TryGetValue(documentKey, out var found) ? (200, found.ToJsonString()) : (404, "No encontrado");

                case "POST":
                {
                    if (ReadObject(request) is not { } created)
                    {
                        return (400, "Se esperaba un objeto JSON");
                    }

                    Store(documentKey, created);
                    return (201, created.ToJsonString());
                }

                case "PUT":
                {
                    if (!_documents.TryGetValue(documentKey, out var stored))
                    {
                        return (404, "No encontrado");
                    }

                    if (ReadObject(request) is not { } changes)
                    {
                        return (400, "Se esperaba un objeto JSON");
                    }

                    foreach (var (name, value) in changes.ToList())
                    {
                        changes.Remove(name);
                        stored[name] = value;
                    }

                    return (200, stored.ToJsonString());
                }

                case "DELETE":
                    if (!_documents.Remove(documentKey))
                    {
                        return (404, "No encontrado");
                    }

                    _order.Remove(documentKey);
                    return (204, null);

                default:
                    return (405, "Método no admitido");
            }
        }
    }

    /// <summary>
    /// The project reads an article at <c>Articulo/{empresa}/{codigo}</c> and writes it at
    /// <c>Articulo/{codigo}/{empresa}</c>; writes are swapped onto the read form.
    /// </summary>
    private static string NormaliseArticulo(string documentKey, string method)
    {
        if (method is not ("PUT" or "POST") || !documentKey.StartsWith(ArticuloPrefix, StringComparison.Ordinal))
        {
            return documentKey;
        }

        var segments = documentKey.Substring(ArticuloPrefix.Length).Split('/');
        return segments.Length == 2 && segments.All(s => int.TryParse(s, out _))
            ? ArticuloPrefix + segments[1] + "/" + segments[0]
            : documentKey;
    }

    private string List(string prefix, int limit)
    {
        lock (_gate)
        {
            var documents = _order.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).Select(k => _documents[k].ToJsonString());
            if (limit > 0)
            {
                documents = documents.Take(limit);
            }

            return "[" + string.Join(",", documents) + "]";
        }
    }

    private void Store(string documentKey, JsonObject document)
    {
        if (!_documents.ContainsKey(documentKey))
        {
            _order.Add(documentKey);
        }

        _documents[documentKey] = document;
    }

    private static JsonObject? ReadObject(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Utf8);
        try
        {
            return JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            var name = Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
            values[name] = Uri.UnescapeDataString(equals < 0 ? string.Empty : pair.Substring(equals + 1));
        }

        return values;
    }
}
