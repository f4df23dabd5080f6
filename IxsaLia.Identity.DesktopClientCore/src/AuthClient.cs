/*
 * Signs a desktop user in through OpenID Connect with IdentityModel's OidcClient. SystemBrowser
 * drives the system browser against a loopback redirect on a free local port. SignInAsync runs the
 * interactive login. AttemptLoginAsync and GetTokenAsync reuse the cached access token or, once it
 * nears expiry, redeem a refresh token read from Windows Credential Manager. Each successful login
 * or refresh keeps the tokens in fields, loads name and email from the userinfo endpoint, then
 * writes the new refresh token, AES-encrypted, under the credential name. LogoutAsync and
 * ClearStoredToken remove that credential and the cached user fields.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Net;
using Serilog;
using Meziantou.Framework.Win32;
using IdentityModel.OidcClient;
using System.Security.Claims;
using Serilog.Extensions.Logging;
using IdentityModel.OidcClient.Results;
using IxsaLia.Core.Helpers;

namespace IxsaLia.Identity.DesktopClientCore;

public class AuthClient
{
    /// <summary>
    /// Target name of the Credential Manager entry. GetTokenAsync reads it even when _storeToken is
    /// false, but it is written or deleted only when _storeToken is true.
    /// </summary>
    private readonly string _credentialName;

    private readonly bool _storeToken;

    private string _accessToken;

    private string _identityToken;

    private readonly OidcClient _oidcClient;

    private string _name;

    private string _email;

    public AuthClient(string identityServer, string clientId, string scope, string credentialName, bool storeToken)
    {
        _storeToken = storeToken;
        _credentialName = credentialName;

        // Binding port 0 lets the OS pick a free loopback port. The resulting URI serves as both
        // redirect and post-logout redirect, and SystemBrowser listens on it.
        int port = GetRandomUnusedPort();
        string redirectUri = $"http://localhost:{port}/";

        SystemBrowser browser = new SystemBrowser(redirectUri, Constants.StringConstants.LoginResponseHtml);

        OidcClientOptions options = new OidcClientOptions
        {
            Authority = identityServer,
            Browser = browser,
            ClientId = clientId,
            RedirectUri = redirectUri,
            Scope = scope,
            FilterClaims = true,
            LoadProfile = true,
            PostLogoutRedirectUri = redirectUri,
            RefreshTokenInnerHttpHandler = new HttpClientHandler(),
        };

        options.LoggerFactory.AddSerilog(Log.Logger);

        _oidcClient = new OidcClient(options);
    }

    /// <summary>
    /// The probe listener is stopped at once so the port is free for the HttpListener that
    /// LoginMessageBox later starts on it.
    /// </summary>
    private int GetRandomUnusedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task<LoginDetails> SignInAsync()
    {
        LoginResult result = await _oidcClient.LoginAsync();

        if (result.IsError)
        {
            // Error text containing "cancelled", as from a cancelled browser login, is logged only
            // at debug level.
            if (result.Error.Contains("cancelled"))
            {
                Log.Debug(result.Error);
            }
            else
            {
                Log.Error(result.Error);
            }

            return new LoginDetails(false, result.Error, "Not Logged In");
        }

        _accessToken = result.AccessToken;
        _identityToken = result.IdentityToken;

        // User info must be loaded first because StoreRefreshToken writes _email as the
        // credential's user name.
        await GetUserInfo();
        StoreRefreshToken(result.RefreshToken);

        return new LoginDetails(true, "Successfully logged in", string.IsNullOrEmpty(_name) ? _email : _name);
    }

    private async Task GetUserInfo()
    {
        UserInfoResult response = await _oidcClient.GetUserInfoAsync(_accessToken);

        string? firstName = response.Claims.FirstOrDefault(c => c.Type == "given_name")?.Value;
        string? lastName = response.Claims.FirstOrDefault(c => c.Type == "family_name")?.Value;

        // Empty parts are dropped: given_name "Ana" with no family_name gives "Ana", and neither
        // claim gives an empty string, so the display falls back to the email.
        _name = string.Join(" ", new[] { firstName, lastName }.Where(n => !string.IsNullOrEmpty(n)));

        _email = response.Claims.FirstOrDefault(c => c.Type == "email")?.Value;
    }

    /// <summary>
    /// Non-interactive login with no browser. It succeeds only if GetTokenAsync finds a live token
    /// or a usable stored refresh token.
    /// </summary>
    public async Task<LoginDetails> AttemptLoginAsync()
    {
        TokenRefreshResult tokenResult = await GetTokenAsync();

        return tokenResult.IsSuccess
            ? new LoginDetails(true, "Successfully logged in", string.IsNullOrEmpty(_name) ? _email : _name)
            : new LoginDetails(false, tokenResult.ErrorMessage, "Not Logged In");
    }

    private string HandleError(Exception e)
    {
        Log.Error(e, e.Message);
        return e.Message;
    }

    public async Task<TokenRefreshResult> GetTokenAsync()
    {
        try
        {
            if (!string.IsNullOrEmpty(_accessToken) && !IsTokenExpired(_accessToken))
            {
                return new TokenRefreshResult(true, _accessToken);
            }

            Credential credential = CredentialManager.ReadCredential(_credentialName);

            if (credential is null)
            {
                return new TokenRefreshResult(false, null, "No refresh token found.");
            }

            var refreshToken = DecryptToken(credential.Password);

            RefreshTokenResult response = await _oidcClient.RefreshTokenAsync(refreshToken);

            if (response.IsError)
            {
                // Thrown so that the catch below reports it like any other failure, such as a
                // decryption or userinfo error.
                throw new Exception("Error refreshing access token.");
            }

            _accessToken = response.AccessToken;
            _identityToken = response.IdentityToken;

            await GetUserInfo();
            // The newly issued refresh token replaces the stored one. If it is blank while storing
            // is on, StoreRefreshToken throws and the call reports failure, even though
            // _accessToken already holds the new token.
            StoreRefreshToken(response.RefreshToken);
        }
        catch (Exception e)
        {
            string errorMessage = HandleError(new Exception("Error obtaining access token. Please try log in again.", e));
            return new TokenRefreshResult(false, null, errorMessage);
        }

        return new TokenRefreshResult(true, _accessToken, null);
    }

    /// <summary>
    /// Does nothing when storing is off. Otherwise a blank token throws, and any Credential Manager
    /// write error becomes InvalidOperationException. The entry uses LocalMachine persistence.
    /// </summary>
    private void StoreRefreshToken(string refreshToken)
    {
        if (!_storeToken)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            throw new ArgumentNullException(nameof(refreshToken));
        }

        var encryptedRefreshToken = EncryptToken(refreshToken);

        try
        {
            CredentialManager.WriteCredential(_credentialName, _email, encryptedRefreshToken, CredentialPersistence.LocalMachine);
        }
        catch
        {
            throw new InvalidOperationException("Issue persisting refresh token.");
        }
    }

    /// <summary>
    /// AES through AesEncryptionHelper with the fixed key and IV constants; DecryptToken reverses
    /// it with the same pair. Null passes through as null.
    /// </summary>
    private string EncryptToken(string token)
    {
        if (token == null)
        {
            return null;
        }

        return AesEncryptionHelper.Encrypt(
            token,
            Constants.EncryptionConstants.TokenEncryptionKey,
            Constants.EncryptionConstants.TokenInitialisationVector);
    }

    private string DecryptToken(string encryptedToken)
    {
        if (encryptedToken == null)
        {
            return null;
        }

        return AesEncryptionHelper.Decrypt(
            encryptedToken,
            Constants.EncryptionConstants.TokenEncryptionKey,
            Constants.EncryptionConstants.TokenInitialisationVector);
    }

    /// <summary>
    /// Tokens expiring within five minutes count as expired. Example: ValidTo 12:03 UTC at 12:00
    /// UTC is compared against 12:05, so the result is true. Empty or unparsable tokens also return
    /// true, the latter after logging.
    /// </summary>
    private bool IsTokenExpired(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return true;
        }

        try
        {
            DateTime expiration = new JwtSecurityTokenHandler().ReadJwtToken(token).ValidTo;
            return expiration < DateTime.UtcNow.AddMinutes(5);
        }
        catch (Exception e)
        {
            Log.Error(e, "Could not read JWT token");
            return true;
        }
    }

    /// <summary>
    /// Single sign-out sends the identity token as id_token_hint, refreshing first if it is near
    /// expiry. Local state is cleared before the browser step, so it is gone even if that step
    /// fails.
    /// </summary>
    public async Task LogoutAsync(bool isSingleSignOut = false)
    {
        LogoutRequest request;

        if (isSingleSignOut)
        {
            if (IsTokenExpired(_identityToken))
            {
                await GetTokenAsync();
            }

            request = new LogoutRequest { IdTokenHint = _identityToken };
        }
        else
        {
            request = new LogoutRequest();
        }

        ClearStoredToken();

        await _oidcClient.LogoutAsync(request);
    }

    /// <summary>
    /// _identityToken is not cleared here, so a later single sign-out can still send it as the
    /// hint.
    /// </summary>
    public void ClearStoredToken()
    {
        if (_storeToken)
        {
            CredentialManager.DeleteCredential(_credentialName);
        }

        _accessToken = string.Empty;
        _name = string.Empty;
        _email = string.Empty;
    }

    /// <summary>
    /// Only parses the JWT and returns its claims, with no signature or lifetime check. A malformed
    /// string throws.
    /// </summary>
    public List<Claim> GetClaims(string tokenString)
    {
        return new JwtSecurityTokenHandler().ReadJwtToken(tokenString).Claims.ToList();
    }
}
