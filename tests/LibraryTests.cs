using System;
using System.IO;
using System.Threading.Tasks;
using IxsaLia.Identity.DesktopClientCore;
using IxsaLia.Login;
using Xunit;

namespace GalsaLia.Tests;

public class LibraryTests
{
    static LibraryTests()
    {
        Environment.SetEnvironmentVariable("CREDENTIAL_STORE_FILE", Path.Combine(Path.GetTempPath(), "galsalia-tests", Guid.NewGuid() + ".txt"));
    }

    [Fact]
    public async Task AuthClientWithNothingStoredIsNotLoggedIn()
    {
        var client = new AuthClient("http://127.0.0.1:1", "client", "openid", "AuthClientNothingStored", true);

        TokenRefreshResult token = await client.GetTokenAsync();
        LoginDetails login = await client.AttemptLoginAsync();

        Assert.False(token.IsSuccess);
        Assert.Equal("No refresh token found.", token.ErrorMessage);
        Assert.False(login.IsLoggedIn);
        Assert.Equal("Not Logged In", login.UserDisplay);
    }

    [Fact]
    public async Task LoginClientWithNothingStoredIsNotLoggedIn()
    {
        var client = new LoginClient("client", "connection", "LoginClientNothingStored", baseUrl: "http://127.0.0.1:1");

        Assert.False(await client.AttemptLoginAsync());
        Assert.Equal(string.Empty, await client.GetTokenAsync());
        Assert.False(client.LoggedIn);
    }
}
