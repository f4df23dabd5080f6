/*
 * Text for the login flow: the HTML page LoginMessageBox returns to the browser on the loopback
 * redirect, plus short status and dialog strings.
 */
namespace IxsaLia.Identity.DesktopClientCore.Constants;

internal static class StringConstants
{
    /// <summary>
    /// Passed through string.Format with one status text, which fills both {0} slots: the page
    /// title and the bold heading. CSS braces are doubled to {{ and }} so they come out single
    /// instead of making Format throw.
    /// </summary>
    public const string LoginResponseHtml = """
        <!doctype html>
        <html>
            <head>
                <title>{0} - Northwind Portal</title>
                <link rel="icon" href="https://cdn.northwind.example/assets/favicon.ico" />
                <style>
                    .center {{
                        padding-top: 3rem;
                        text-align: center;
                        margin: 0 auto;
                    }}
                    .spacer-md {{
                        height: 1.5rem;
                    }}
                    body {{
                        font-family: "Open Sans", sans-serif;
                        font-size: 0.9rem;
                        line-height: 1.5;
                        font-weight: 400;
                        color: #212529;
                    }}
                </style>
            </head>
            <body>
                <div class="center">
                    <img src = "https://cdn.northwind.example/assets/header-logo-001.png" width="160">                            <div class="spacer-md"></div>
                    <p>
                        <strong>{0}</strong>
                    </p>
                    <div class="spacer-md"></div>
                    <p>Please close this tab and return to the application.</p>
                </div>
            </body>
        </html>
        """;

    /// <summary>
    /// Same wording as the texts LoginMessageBox formats into the page's {0} slots.
    /// </summary>
    public const string LoginMessage = "Successfully Logged In";

    public const string LogoutMessage = "Successfully Logged Out";

    public const string ErrorMessage = "An errror has occured. Please try again.";

    /// <summary>
    /// Same wording as the title and message SystemBrowser passes to the wait dialog.
    /// </summary>
    public const string BrowserLoginTitle = "Login";

    public const string BrowserLoginMessage = "Please complete log in on the browser.";
}
