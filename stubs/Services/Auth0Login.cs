// Part of the server stand-in: the Auth0-style login that LoginClient calls (resource-owner login and delegation).
// Id tokens are HS256, signed with the client secret of the data file (base64url, as Auth0 hands it out).
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services;

/// <summary>
/// Checks the username and password against the data file's users and issues HS256 id tokens whose
/// audience is whatever client_id or target the caller sends; unlike Auth0, no client, connection
/// or grant_type is checked, so any client_id passes.
/// </summary>
public class Auth0Login
{
    private readonly ServiceHost _host;

    public Auth0Login(ServiceHost host)
    {
        _host = host;
        host.Map("POST", "/oauth/ro", Login);
        host.Map("POST", "/delegation", Delegation);
    }

    private byte[] ClientSecret => TokenIssuer.Base64UrlDecode((string)_host.Data["auth0"]["clientSecret"]);

    private JObject FindUser(string name) =>
        _host.Data["auth0"]["users"].Cast<JObject>().FirstOrDefault(u => (string)u["username"] == name);

    private Response Login(Request request)
    {
        JObject body = request.Json;
        JObject user = FindUser((string)body["username"]);
        if (user is null || (string)user["password"] != (string)body["password"])
        {
            return Response.Error(401, "invalid_user_password", "Wrong email or password.");
        }

        var result = new JObject { ["id_token"] = IdToken(user, (string)body["client_id"]), ["token_type"] = "bearer" };
        if (((string)body["scope"] ?? string.Empty).Contains("offline_access"))
        {
            result["refresh_token"] = _host.Tokens.SignHs256(new JObject
            {
                ["typ"] = "auth0-refresh", ["username"] = user["username"], ["client_id"] = body["client_id"], ["exp"] = TokenIssuer.Now + 30 * 24 * 3600,
            });
        }

        return Response.Json(result.ToString());
    }

    private Response Delegation(Request request)
    {
        JObject body = request.Json;
        if (body["refresh_token"] is not null)
        {
            JObject refresh = _host.Tokens.Read((string)body["refresh_token"]);
            JObject user = refresh is not null && (string)refresh["typ"] == "auth0-refresh" ? FindUser((string)refresh["username"]) : null;
            return user is null
                ? Response.Error(401, "unauthorized", "Invalid refresh token.")
                : Response.Json(new JObject { ["id_token"] = IdToken(user, (string)body["client_id"]), ["token_type"] = "bearer" }.ToString());
        }

        JObject id = _host.Tokens.Read((string)body["id_token"], ClientSecret);
        JObject owner = id is null ? null : FindUser((string)id["email"]);
        if (owner is null || string.IsNullOrEmpty((string)body["target"]))
        {
            return Response.Error(401, "unauthorized", "Invalid id_token or target.");
        }

        return Response.Json(new JObject { ["id_token"] = IdToken(owner, (string)body["target"]), ["token_type"] = "bearer" }.ToString());
    }

    private string IdToken(JObject user, string audience)
    {
        long now = TokenIssuer.Now;
        return _host.Tokens.SignHs256(new JObject
        {
            ["iss"] = _host.BaseUrl + "/", ["sub"] = user["user_id"], ["aud"] = audience, ["name"] = user["name"],
            ["email"] = user["username"], ["iat"] = now, ["exp"] = now + 3600,
        }, ClientSecret);
    }
}
