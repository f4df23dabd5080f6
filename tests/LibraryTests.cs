/*
 * Tests the two sign-in clients against the shared services fixture: AuthClient, which signs in
 * from a stored refresh token, and LoginClient, which logs in with a user name and password. Each
 * test uses its own credential name, so tokens kept in the Windows credential store don't carry
 * over between tests. Services.Program.StoreSignIn seeds a stored sign-in wherever a test needs
 * one.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using IxsaLia.Identity.DesktopClientCore;
using IxsaLia.Login;
using Meziantou.Framework.Win32;
using Xunit;

namespace GalsaLia.Tests;

[Collection("services")]
public class AuthClientTests
{
    /// <summary>
    /// offline_access is the OpenID Connect scope that asks for a refresh token.
    /// </summary>
    private const string Scope = "openid profile email offline_access";

    private readonly ServicesFixture _services;

    public AuthClientTests(ServicesFixture services)
    {
        _services = services;
    }

    [Fact]
    public async Task WithNothingStoredIsNotLoggedIn()
    {
        var client = new AuthClient(_services.BaseUrl, "test-client", Scope, "AuthNothingStored", true);

        // With no stored credential there is neither a token nor a login.
        TokenRefreshResult token = await client.GetTokenAsync();
        LoginDetails login = await client.AttemptLoginAsync();

        Assert.False(token.IsSuccess);
        Assert.Equal("No refresh token found.", token.ErrorMessage);
        Assert.False(login.IsLoggedIn);
        Assert.Equal("Not Logged In", login.UserDisplay);
    }

    [Fact]
    public async Task SignsInSilentlyFromTheStoredRefreshToken()
    {
        Services.Program.StoreSignIn(_services.Host, "AuthStored", "test-client");
        // Kept to show that signing in replaces the stored refresh token.
        string stored = CredentialManager.ReadCredential("AuthStored").Password;
        var client = new AuthClient(_services.BaseUrl, "test-client", Scope, "AuthStored", true);

        LoginDetails login = await client.AttemptLoginAsync();
        TokenRefreshResult token = await client.GetTokenAsync();

        Assert.True(login.IsLoggedIn, login.LoginMessage);
        Assert.Equal("Test User", login.UserDisplay);
        Assert.True(token.IsSuccess);
        // The access token's sub claim identifies the signed-in user.
        Assert.Equal("7b1c2d0e-0001", client.GetClaims(token.AccessToken).Single(c => c.Type == "sub").Value);
        Credential renewed = CredentialManager.ReadCredential("AuthStored");
        Assert.Equal("test.user@example.com", renewed.UserName);
        // The stored refresh token was rotated by the sign-in.
        Assert.NotEqual(stored, renewed.Password);

        // An access token that expired two minutes ago is refreshed, not handed out again.
        string expired = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(expires: DateTime.UtcNow.AddMinutes(-2), notBefore: DateTime.UtcNow.AddMinutes(-62)));
        // Puts the expired token into the private cache so the next GetTokenAsync must refresh
        // instead of returning it.
        typeof(AuthClient).GetField("_accessToken", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(client, expired);
        Assert.NotEqual(expired, (await client.GetTokenAsync()).AccessToken);
    }

    [Fact]
    public async Task LogoutClearsTheStoredTokenBeforeTheBrowser()
    {
        Services.Program.StoreSignIn(_services.Host, "AuthLogout", "test-client");
        var client = new AuthClient(_services.BaseUrl, "test-client", Scope, "AuthLogout", true);
        Assert.True((await client.AttemptLoginAsync()).IsLoggedIn);

        // The browser step can't run here: Mono can't open a URL through the shell.
        await Record.ExceptionAsync(() => client.LogoutAsync());

        Assert.Null(CredentialManager.ReadCredential("AuthLogout"));
        // With the credential gone, a fresh client can't sign in.
        Assert.False((await new AuthClient(_services.BaseUrl, "test-client", Scope, "AuthLogout", true).AttemptLoginAsync()).IsLoggedIn);

        // Single sign-out with no identity token yet: it is refreshed from the stored token first and sent as the hint,
        // which takes the browser step through the login box.
        Services.Program.StoreSignIn(_services.Host, "AuthLogout", "test-client");
        // The exception is expected; only its origin in the stack trace is checked.
        Exception browser = await Record.ExceptionAsync(() => new AuthClient(_services.BaseUrl, "test-client", Scope, "AuthLogout", true).LogoutAsync(true));
        Assert.Contains("LoginMessageBox.PerformLogoutAsync", browser.StackTrace);
        Assert.Null(CredentialManager.ReadCredential("AuthLogout"));
    }
}

[Collection("services")]
public class LoginClientTests
{
    /// <summary>
    /// Client secret handed to the tests that log in with it.
    /// </summary>
    private const string Secret = "c3RovkVvxK6kZQO3uZAcP3ryHW29PYDkF0LusU8kq1WpiG1hcW7uuPttuyKmw3ks";

    private readonly ServicesFixture _services;

    public LoginClientTests(ServicesFixture services)
    {
        _services = services;
    }

    /// <summary>
    /// Builds a client that keeps its token under the given credential name, with an empty secret
    /// unless one is given.
    /// </summary>
    private LoginClient Client(string credentialName, string secret = "") =>
        new("test-client", "Username-Password", credentialName, secret, true, _services.BaseUrl);

    [Fact]
    public async Task WithNothingStoredIsNotLoggedIn()
    {
        LoginClient client = Client("LoginNothingStored");

        Assert.False(await client.AttemptLoginAsync());
        // An empty string, not null, stands for no token.
        Assert.Equal(string.Empty, await client.GetTokenAsync());
        Assert.False(client.LoggedIn);
    }

    [Fact]
    public async Task LogsInStoresTheTokenAndLogsInAgainFromIt()
    {
        LoginClient client = Client("LoginRight", Secret);

        Assert.True(await client.LoginAsync("test.user@example.com", "Passw0rd!"));
        // A new client without a secret logs in again from the stored token.
        Assert.True(await Client("LoginRight").AttemptLoginAsync());

        client.Logout();

        Assert.False(client.LoggedIn);
        // Logout removed the stored token, so a new client can't log in from it.
        Assert.False(await Client("LoginRight").AttemptLoginAsync());

        // Passing false keeps the token out of the credential store, as the null read below shows.
        var notStored = new LoginClient("test-client", "Username-Password", "LoginNotStored", Secret, false, _services.BaseUrl);
        Assert.True(await notStored.LoginAsync("test.user@example.com", "Passw0rd!"));
        Assert.Null(CredentialManager.ReadCredential("LoginNotStored"));
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        LoginClient client = Client("LoginWrong");

        Assert.False(await client.LoginAsync("test.user@example.com", "wrong"));
        Assert.False(client.LoggedIn);
        // A refused login stores nothing, so a later attempt fails too.
        Assert.False(await Client("LoginWrong").AttemptLoginAsync());
    }

    [Fact]
    public async Task TokenSignedWithAnotherSecretIsRefused()
    {
        // A secret other than Secret makes the client's token check refuse the login.
        LoginClient client = Client("LoginOtherSecret", Convert.ToBase64String(new byte[32]));

        Assert.False(await client.LoginAsync("test.user@example.com", "Passw0rd!"));
    }

    [Fact]
    public async Task DelegatedTokenIsForTheTargetApp()
    {
        LoginClient client = Client("LoginDelegated");
        Assert.True(await client.LoginAsync("test.user@example.com", "Passw0rd!"));

        // Exchanges the login for a token whose audience is the named app and which keeps the
        // user's email claim.
        string token = await client.GetDelegatedTokenAsync("other-app");

        var jwt = new JwtSecurityTokenHandler().ReadJwtToken(token);
        Assert.Equal("other-app", jwt.Audiences.Single());
        Assert.Equal("test.user@example.com", jwt.Claims.Single(c => c.Type == "email").Value);

        client.Logout();
        // After Logout, asking for a delegated token throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => client.GetDelegatedTokenAsync("other-app"));
    }
}
