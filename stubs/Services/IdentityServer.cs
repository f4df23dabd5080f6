// Part of the server stand-in: the OpenID Connect identity server that AuthClient signs in to.
// The authorize endpoint signs the configured test user in at once (no login page) and redirects back with a code.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Services;

/// <summary>
/// Keeps issued codes in memory and answers the code and refresh grants with RS256 tokens for the
/// data file's one configured user.
/// </summary>
public class IdentityServer
{
    private readonly ServiceHost _host;

    private readonly Dictionary<string, JObject> _codes = new();

    public IdentityServer(ServiceHost host)
    {
        _host = host;
        host.Map("GET", "/.well-known/openid-configuration", _ => Discovery());
        host.Map("GET", "/.well-known/openid-configuration/jwks", _ => Jwks());
        host.Map("GET", "/connect/authorize", Authorize);
        host.Map("POST", "/connect/token", Token);
        host.Map("GET", "/connect/userinfo", UserInfo);
        host.Map("GET", "/connect/endsession", EndSession);
    }

    private JObject User => (JObject)_host.Data["identity"]["user"];

    private bool IsClient(string clientId) => ((JArray)_host.Data["identity"]["clients"]).ToObject<List<string>>().Contains(clientId);

    private Response Discovery()
    {
        string b = _host.BaseUrl;
        return Response.Json(new JObject
        {
            ["issuer"] = b,
            ["jwks_uri"] = b + "/.well-known/openid-configuration/jwks",
            ["authorization_endpoint"] = b + "/connect/authorize",
            ["token_endpoint"] = b + "/connect/token",
            ["userinfo_endpoint"] = b + "/connect/userinfo",
            ["end_session_endpoint"] = b + "/connect/endsession",
            ["scopes_supported"] = new JArray("openid", "profile", "email", "offline_access"),
            ["response_types_supported"] = new JArray("code"),
            ["grant_types_supported"] = new JArray("authorization_code", "refresh_token"),
            ["subject_types_supported"] = new JArray("public"),
            ["id_token_signing_alg_values_supported"] = new JArray("RS256"),
            ["code_challenge_methods_supported"] = new JArray("S256"),
        }.ToString());
    }

    private Response Jwks()
    {
        RSAParameters key;
        lock (_host.Tokens.Rsa)
        {
            key = _host.Tokens.Rsa.ExportParameters(false);
        }
        return Response.Json(new JObject
        {
            ["keys"] = new JArray(new JObject
            {
                ["kty"] = "RSA", ["use"] = "sig", ["alg"] = "RS256", ["kid"] = _host.Tokens.KeyId,
                ["n"] = TokenIssuer.Base64UrlEncode(key.Modulus), ["e"] = TokenIssuer.Base64UrlEncode(key.Exponent),
            }),
        }.ToString());
    }

    private Response Authorize(Request request)
    {
        var q = request.Query;
        // Unlike a real OpenID Connect server, the redirect URI is not matched against a
        // registered list, so any non-empty value is accepted.
        if (!IsClient(q["client_id"]) || string.IsNullOrEmpty(q["redirect_uri"]))
        {
            return Response.Error(400, "invalid_client");
        }

        string code = Guid.NewGuid().ToString("N");
        lock (_codes)
        {
            _codes[code] = new JObject
            {
                ["client_id"] = q["client_id"], ["redirect_uri"] = q["redirect_uri"], ["scope"] = q["scope"],
                ["nonce"] = q["nonce"], ["code_challenge"] = q["code_challenge"],
            };
        }

        string separator = q["redirect_uri"].Contains("?") ? "&" : "?";
        return Response.Redirect($"{q["redirect_uri"]}{separator}code={code}&state={Uri.EscapeDataString(q["state"] ?? string.Empty)}&scope={Uri.EscapeDataString(q["scope"] ?? string.Empty)}");
    }

    private Response Token(Request request)
    {
        var form = request.Form;
        switch (form["grant_type"])
        {
            case "authorization_code":
                JObject grant;
                lock (_codes)
                {
                    // Codes have no lifetime here, so each stays valid until it is redeemed once.
                    if (!_codes.TryGetValue(form["code"] ?? string.Empty, out grant))
                    {
                        return Response.Error(400, "invalid_grant");
                    }

                    _codes.Remove(form["code"]);
                }

                using (SHA256 sha = SHA256.Create())
                {
                    // PKCE is always required: without a code_challenge at authorize time the
                    // stored value is null and no verifier matches. No client secret is checked
                    // either.
                    string challenge = TokenIssuer.Base64UrlEncode(sha.ComputeHash(Encoding.ASCII.GetBytes(form["code_verifier"] ?? string.Empty)));
                    if (challenge != (string)grant["code_challenge"] || form["redirect_uri"] != (string)grant["redirect_uri"] || form["client_id"] != (string)grant["client_id"])
                    {
                        return Response.Error(400, "invalid_grant");
                    }
                }

                return Response.Json(Tokens((string)grant["client_id"], (string)grant["scope"], (string)grant["nonce"]).ToString());
            case "refresh_token":
                // The refresh token used here is neither rotated nor revoked, so it stays valid
                // until its own expiry.
                JObject refresh = _host.Tokens.Read(form["refresh_token"]);
                if (refresh is null || (string)refresh["typ"] != "refresh" || (string)refresh["client_id"] != form["client_id"])
                {
                    return Response.Error(400, "invalid_grant");
                }

                return Response.Json(Tokens((string)refresh["client_id"], (string)refresh["scope"], null).ToString());
            default:
                return Response.Error(400, "unsupported_grant_type");
        }
    }

    // A refresh token for the test user, as the token endpoint issues it.
    public string IssueRefreshToken(string clientId, string scope = "openid profile email offline_access") =>
        _host.Tokens.SignHs256(new JObject
        {
            ["typ"] = "refresh", ["jti"] = Guid.NewGuid().ToString("N"), ["sub"] = User["sub"], ["client_id"] = clientId, ["scope"] = scope,
            ["exp"] = TokenIssuer.Now + 30 * 24 * 3600,
        });

    private JObject Tokens(string clientId, string scope, string nonce)
    {
        long now = TokenIssuer.Now;
        var id = new JObject { ["iss"] = _host.BaseUrl, ["aud"] = clientId, ["sub"] = User["sub"], ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600, ["auth_time"] = now };
        if (!string.IsNullOrEmpty(nonce))
        {
            id["nonce"] = nonce;
        }

        var tokens = new JObject
        {
            ["access_token"] = _host.Tokens.SignRs256(new JObject
            {
                ["iss"] = _host.BaseUrl, ["aud"] = "api", ["client_id"] = clientId, ["sub"] = User["sub"], ["email"] = User["email"],
                ["scope"] = scope, ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600,
            }),
            ["id_token"] = _host.Tokens.SignRs256(id),
            ["token_type"] = "Bearer",
            ["expires_in"] = 3600,
            ["scope"] = scope,
        };
        if ((scope ?? string.Empty).Contains("offline_access"))
        {
            tokens["refresh_token"] = IssueRefreshToken(clientId, scope);
        }

        return tokens;
    }

    private Response UserInfo(Request request)
    {
        // Any unexpired token this server signed is accepted, refresh tokens included, and the
        // whole configured user is returned whatever the scopes.
        JObject access = _host.Tokens.Read(request.Bearer);
        return access is null ? Response.Error(401, "invalid_token") : Response.Json(User.ToString());
    }

    private Response EndSession(Request request)
    {
        string redirect = request.Query["post_logout_redirect_uri"];
        return string.IsNullOrEmpty(redirect)
            ? new Response { ContentType = "text/html", Body = Encoding.UTF8.GetBytes("<html><body>Signed out</body></html>") }
            : Response.Redirect(redirect);
    }
}
