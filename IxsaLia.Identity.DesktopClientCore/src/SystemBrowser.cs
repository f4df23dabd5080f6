using IdentityModel.OidcClient.Browser;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace IxsaLia.Identity.DesktopClientCore;

internal class SystemBrowser : IBrowser
{
    internal readonly string RedirectUri;

    private readonly string _responseHtml;

    internal SystemBrowser(string redirectUri, string responseHtml)
    {
        RedirectUri = redirectUri;
        _responseHtml = responseHtml;
    }

    public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken)
    {
        LoginMessageBox loginMessageBox = LoginMessageBox.Create("Please complete log in on the browser.", "Login");

        // Used to differentiate what happens after authenticating if this is for logging out.
        if (options.StartUrl.Contains("endsession"))
        {
            // When logging out, the single sign on may still be available. 
            // The bowser is opened then is redirected to the auth server
            // from there it can either perform sso or show a prompt for the client to sign out.
            if (options.StartUrl.Contains("id_token"))
            {
                // The user signing out is via the client
                try
                {
                    return await loginMessageBox.PerformLogoutAsync(options, RedirectUri, _responseHtml);
                }
                finally
                {
                    loginMessageBox.Destroy();
                }
            }

            // The user signing out is via our authserver
            Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = options.StartUrl });
            loginMessageBox.Destroy();
            return new BrowserResult { ResultType = BrowserResultType.Success, Response = "Success" };
        }

        Task task = Task.Run(() => loginMessageBox.PerformLoginAsync(options, RedirectUri, _responseHtml), cancellationToken);
        loginMessageBox.ShowDialog();

        try
        {
            await task;
            return loginMessageBox.Result;
        }
        finally
        {
            loginMessageBox.Destroy();
        }
    }
}
