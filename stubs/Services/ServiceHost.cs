// Stand-in for the servers the add-in and its sign-in libraries talk to: one small HTTP server on 127.0.0.1.
// Routes are registered by the parts beside this file (IdentityServer, Auth0Login, UpdateFeed, OnlineApi, HubApi).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services;

public class Request
{
    public HttpListenerRequest Raw { get; set; }

    public string Body { get; set; }

    public byte[] BodyBytes { get; set; }

    public NameValueCollection Query => Raw.QueryString;

    // Parsed here, not by System.Web's HttpUtility: loading that under Mono switches the AppDomain's configuration to
    // the web one, and the tests run this server in the add-in's domain, whose AppSettings would then read empty.
    public NameValueCollection Form
    {
        get
        {
            var form = new NameValueCollection();
            foreach (string[] pair in (Body ?? string.Empty).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2)))
            {
                form.Add(Decode(pair[0]), pair.Length > 1 ? Decode(pair[1]) : string.Empty);
            }

            return form;
        }
    }

    public JObject Json => string.IsNullOrWhiteSpace(Body) ? new JObject() : JObject.Parse(Body);

    public string Tail { get; set; }

    public string Bearer => Raw.Headers["Authorization"] is { } h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : null;

    private static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));
}

public class Response
{
    public int Status { get; set; } = 200;

    public string ContentType { get; set; } = "application/json";

    public byte[] Body { get; set; } = new byte[0];

    public string Location { get; set; }

    public static Response Json(object value, int status = 200) =>
        new() { Status = status, Body = Encoding.UTF8.GetBytes(value is string s ? s : JsonConvert.SerializeObject(value)) };

    public static Response Error(int status, string error, string description = null) =>
        Json(new { error, error_description = description }, status);

    public static Response Redirect(string location) => new() { Status = 302, Location = location };
}

public class ServiceHost : IDisposable
{
    private readonly HttpListener _listener = new();

    private readonly Dictionary<string, Func<Request, Response>> _routes = new(StringComparer.OrdinalIgnoreCase);

    public ServiceHost(int port, string dataFile = null)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        Data = JObject.Parse(File.ReadAllText(dataFile ?? DefaultDataFile));
        Tokens = new TokenIssuer((string)Data["signingSecret"]);
        _listener.Prefixes.Add(BaseUrl + "/");
        Identity = new IdentityServer(this);
        new Auth0Login(this);
        new UpdateFeed(this);
        Online = new OnlineApi(this);
        Hub = new HubApi(this);
    }

    public static string DefaultDataFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "services.json");

    public string BaseUrl { get; }

    public JObject Data { get; }

    public TokenIssuer Tokens { get; }

    public IdentityServer Identity { get; }

    public OnlineApi Online { get; }

    public HubApi Hub { get; }

    public void Map(string method, string path, Func<Request, Response> handler) => _routes[method + " " + path] = handler;

    public ServiceHost Start()
    {
        _listener.Start();
        Task.Run(Loop);
        return this;
    }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        Response response;
        try
        {
            var request = new Request { Raw = context.Request };
            using (var body = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(body);
                request.BodyBytes = body.ToArray();
                request.Body = Encoding.UTF8.GetString(request.BodyBytes);
            }

            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            // A route ending in "/*" takes the rest of the path (Request.Tail).
            string prefix = _routes.Keys.FirstOrDefault(k => k.EndsWith("/*") && (context.Request.HttpMethod + " " + path).StartsWith(k.TrimEnd('*'), StringComparison.OrdinalIgnoreCase));
            request.Tail = prefix is null ? null : Uri.UnescapeDataString(path.Substring(prefix.Length - 2 - context.Request.HttpMethod.Length));
            response = _routes.TryGetValue(context.Request.HttpMethod + " " + path, out var handler) || (prefix != null && _routes.TryGetValue(prefix, out handler))
                ? handler(request)
                : Response.Error(404, "not_found", context.Request.Url.AbsolutePath);
        }
        catch (Exception e)
        {
            response = Response.Error(500, "server_error", e.Message);
        }

        try
        {
            context.Response.StatusCode = response.Status;
            context.Response.ContentType = response.ContentType;
            if (response.Location != null)
            {
                context.Response.RedirectLocation = response.Location;
            }

            context.Response.ContentLength64 = response.Body.Length;
            context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
            context.Response.Close();
        }
        catch (Exception)
        {
            // The client went away.
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
