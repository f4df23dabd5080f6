// Part of the server stand-in: the GalsaLia Online API that the add-in's ApiAccess calls (base path /api) and the
// upload service of SaveTask (/upload). Clients, teams, filters, statuses and firm settings come from the data file;
// created documents and uploaded files are kept, and listed at GET /stub/online.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services;

/// <summary>
/// Answers each route from the data file once UserOf accepts the bearer token, which checks only
/// its signature and expiry, not audience or scope.
/// </summary>
public class OnlineApi
{
    private readonly ServiceHost _host;

    private readonly Dictionary<string, SortedDictionary<int, byte[]>> _chunks = new();

    public OnlineApi(ServiceHost host)
    {
        _host = host;
        host.Map("GET", "/api/clients", r => Authorised(r, _ => Data["clients"]));
        host.Map("GET", "/api/teams", r => Authorised(r, _ => Data["teams"]));
        host.Map("GET", "/api/filters", r => Authorised(r, _ => Data["filters"]["none"]));
        host.Map("GET", "/api/teams/*", r => Authorised(r, _ => Data["filters"][r.Tail.Split('/')[0]] ?? new JArray()));
        host.Map("GET", "/api/documentstatuses", r => Authorised(r, _ => Data["statuses"]));
        host.Map("GET", "/api/firm/settings", r => Authorised(r, email =>
            Data["subscribers"].Values<string>().Contains(email) ? Data["firm"] : null));
        host.Map("POST", "/api/documents", r => Authorised(r, _ => CreateDocument(r.Json)));
        // Only the first path segment is used as the id and the body is ignored; an unknown id
        // makes SetStatus return null, which Authorised turns into a 403.
        host.Map("POST", "/api/documents/*", r => Authorised(r, _ => SetStatus(r.Tail.Split('/')[0], "uploaded")));
        host.Map("DELETE", "/api/documents/*", r => Authorised(r, _ => SetStatus(r.Tail, "removed")));
        host.Map("POST", "/upload", Upload);
        host.Map("GET", "/stub/online", _ => Response.Json(new JObject { ["documents"] = Documents, ["files"] = JObject.FromObject(Chunks) }.ToString()));
    }

    public JArray Documents { get; } = new();

    // Uploaded files by name, chunks joined, and the number of posts each came in.
    public Dictionary<string, byte[]> Files { get; } = new();

    public Dictionary<string, int> Chunks { get; } = new();

    private JToken Data => _host.Data["online"];

    // The signed-in user's email from the bearer token (identity access token or Auth0 id token), else null.
    public string UserOf(string token)
    {
        token = token?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true ? token.Substring(7) : token;
        JObject claims = _host.Tokens.Read(token) ?? _host.Tokens.Read(token, TokenIssuer.Base64UrlDecode((string)_host.Data["auth0"]["clientSecret"]));
        return (string)claims?["email"];
    }

    private Response Authorised(Request request, Func<string, JToken> answer)
    {
        string email = UserOf(request.Bearer);
        if (email is null)
        {
            return Response.Error(401, "unauthorized");
        }

        JToken result = answer(email);
        return result is null ? Response.Error(403, "forbidden", "No GalsaLia Online subscription.") : Response.Json(result.ToString());
    }

    private JToken CreateDocument(JObject request)
    {
        lock (Documents)
        {
            request["Id"] = Documents.Count + 1;
            request["Status"] = "created";
            Documents.Add(request);
            return new JArray(new JObject { ["Id"] = request["Id"] });
        }
    }

    private JToken SetStatus(string id, string status)
    {
        lock (Documents)
        {
            JToken document = Documents.FirstOrDefault(d => (string)d["Id"] == id);
            if (document != null)
            {
                document["Status"] = status;
            }

            return document;
        }
    }

    private Response Upload(Request request)
    {
        if (UserOf(request.Raw.Headers["Authorization"]) is null)
        {
            return new Response { Status = 401, ContentType = "text/plain", Body = System.Text.Encoding.UTF8.GetBytes("401 not authorised") };
        }

        Multipart form = Multipart.Parse(request);
        string id = form.Fields["flowIdentifier"];
        lock (_chunks)
        {
            if (!_chunks.TryGetValue(id, out var chunks))
            {
                _chunks[id] = chunks = new SortedDictionary<int, byte[]>();
            }

            // A missing flow field throws, giving a 500; a file counts as complete once
            // flowTotalChunks distinct chunk numbers arrived, whatever their range.
            chunks[int.Parse(form.Fields["flowChunkNumber"])] = form.File ?? new byte[0];
            if (chunks.Count == int.Parse(form.Fields["flowTotalChunks"]))
            {
                Files[form.Fields["flowFilename"]] = chunks.Values.SelectMany(c => c).ToArray();
                Chunks[form.Fields["flowFilename"]] = chunks.Count;
                _chunks.Remove(id);
            }
        }

        return new Response { ContentType = "text/plain", Body = System.Text.Encoding.UTF8.GetBytes("true") };
    }
}
