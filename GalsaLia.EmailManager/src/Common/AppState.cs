/*
 * Holds process-wide login and configuration state and decides which of two login back ends to
 * use. Two flags read from the executable's own config file, useHub and useCloud, together with
 * the settable IdentityEnabled flag, send every call either to the identity-server client or to
 * the Auth0-style login client. With neither flag set, no login is needed. Both clients and the
 * config object are created on first access and then reused. RetrieveExistingTokenAsync and
 * LoginAsync both lead into LoginInternalAsync, which prompts the user and then reads the token
 * again, so a login only counts as successful if a non-empty token can be fetched afterwards.
 */
using IxsaLia.Identity.DesktopClientCore;
using IxsaLia.Login;
using GalsaLia.EmailManager.Views;
using Serilog;
using System;
using System.Configuration;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalsaLia.EmailManager.Common
{
    internal static class AppState
    {
        /// <summary>
        /// Cached on the first read of Settings. It opens the config file beside the executing
        /// assembly, which is where useCloud and useHub come from; the client settings below come
        /// from ConfigurationManager.AppSettings instead.
        /// </summary>
        private static System.Configuration.Configuration _settings;
        internal static System.Configuration.Configuration Settings
        {
            get
            {
                if (_settings == null)
                    _settings = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
                return _settings;
            }
        }

        /// <summary>
        /// Created on first access from the IdentityUrl, IdentityClient and IdentityScope app
        /// settings. LoginInternalAsync later uses this backing field directly, but only in a
        /// branch that has already read the property, so the field is set by then.
        /// </summary>
        private static AuthClient _authClient;
        internal static AuthClient AuthClient
        {
            get
            {
                if (_authClient == null)
                {
                    _authClient = new AuthClient(ConfigurationManager.AppSettings["IdentityUrl"], ConfigurationManager.AppSettings["IdentityClient"],
                        ConfigurationManager.AppSettings["IdentityScope"], "GalsaLiaX_Email_Manager", true);
                }
                return _authClient;
            }
        }

        /// <summary>
        /// Created on first access from the Auth0 app settings and reused for every Auth0 token
        /// read and login.
        /// </summary>
        private static LoginClient _auth0Client;
        internal static LoginClient Auth0Client
        {
            get
            {
                if (_auth0Client == null)
                {
                    _auth0Client = new LoginClient(ConfigurationManager.AppSettings["Auth0ApiKey"], ConfigurationManager.AppSettings["Auth0ConnectionName"],
                        "GalsaLia_Email_Manager", string.Empty, true, ConfigurationManager.AppSettings["Auth0ApiUrl"], false);
                }
                return _auth0Client;
            }
        }

        /// <summary>
        /// Set from UserDisplay after an identity-server login and cleared on logout; it is never
        /// set in the Auth0 route.
        /// </summary>
        internal static string DramevexUserName { get; private set; }
        internal static bool IsCloud
        {
            get
            {
                bool value;
                // A value that does not parse, such as "yes" or an empty string, counts as false,
                // so cloud mode is on only for a literal true in any letter case.
                return bool.TryParse(Settings.AppSettings.Settings["useCloud"].Value, out value) && value;
            }
        }

        internal static bool IsDramevex
        {
            get
            {
                bool value;
                return bool.TryParse(Settings.AppSettings.Settings["useHub"].Value, out value) && value;
            }
        }

        /// <summary>
        /// Defaults to false, so until something sets it, cloud mode takes the Auth0 route. With
        /// useHub set, the identity server is used whatever this flag holds.
        /// </summary>
        internal static bool IdentityEnabled { get; set; }

        /// <summary>
        /// Gets the access token if it exists - called on startup
        /// </summary>
        public static async Task<string> RetrieveExistingTokenAsync(bool allowLogin = true)
        {
            // Check if we're using identity or Auth0
            if (IsDramevex || (IsCloud && IdentityEnabled))
            {
                // Try get the existing token
                var token = await AuthClient.GetTokenAsync();
                // A successful first read returns at once, without any prompt.
                if (token.IsSuccess)
                    return token.AccessToken;

                // If no existing token, and we can login, then attempt to login then try get the token again
                if (allowLogin && await LoginInternalAsync())
                {
                    // Reached only after LoginInternalAsync succeeds. That method calls back here
                    // with allowLogin false, so the recursion stops after one level.
                    token = await AuthClient.GetTokenAsync();
                    if (token.IsSuccess)
                        return token.AccessToken;
                }
            }
            else
            {
                // Try get the existing token
                var token = await Auth0Client.GetTokenAsync();
                // The Auth0 client returns a plain string; null and empty both count as no token.
                if (!string.IsNullOrEmpty(token))
                    return token;

                // If we have a token already, return it, otherwise prompt user for login and return the result
                if (allowLogin && await LoginInternalAsync())
                {
                    token = await Auth0Client.GetTokenAsync();
                    if (!string.IsNullOrEmpty(token))
                        return token;
                }
            }

            // Every path that gets no token ends here, so callers test for an empty string, not
            // null.
            return string.Empty;
        }

        /// <summary>
        /// Login and return if successful
        /// </summary>
        internal static async Task<bool> LoginAsync()
        {
            // Exceptions that escape LoginInternalAsync's own handlers are logged here and turned
            // into false.
            try
            {
                return await LoginInternalAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to login");
                return false;
            }
        }

        /// <summary>
        /// Clears the stored identity token synchronously. In Auth0 or local mode it does nothing
        /// and still returns true, and any exception is swallowed without logging and reported as
        /// false.
        /// </summary>
        internal static bool LogOut()
        {
            try
            {
                // if only using identity server OR if using cloud & identity server, log out of identity server
                if (IsDramevex || (IsCloud && IdentityEnabled))
                {
                    AuthClient.ClearStoredToken();
                    DramevexUserName = null;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Calls the client's LogoutAsync instead of only clearing the stored token, and logs
        /// failures before returning false.
        /// </summary>
        internal static async Task<bool> LogOutAsync()
        {
            try
            {
                // if only using identity server OR if using cloud & identity server, log out of identity server
                if (IsDramevex || (IsCloud && IdentityEnabled))
                {
                    await AuthClient.LogoutAsync(false);
                    DramevexUserName = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Could not log user out of identity.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns whether a usable token exists afterwards. There are two early exits: local mode
        /// returns true, and a successful silent identity login returns true without the final
        /// token check.
        /// </summary>
        private static async Task<bool> LoginInternalAsync()
        {
            if (!IsCloud && !IsDramevex)
                return true; // Login not required as using an ODBC connection

            try
            {
                // if only using identity server OR if using cloud & identity server, attempt login with identity server
                if (IsDramevex || (IsCloud && IdentityEnabled))
                {
                    // The silent attempt comes first. Exceptions here are only logged, so the
                    // interactive prompt below still runs.
                    var loginDetails = await AuthClient.AttemptLoginAsync();
                    if (loginDetails.IsLoggedIn)
                    {
                        DramevexUserName = loginDetails.UserDisplay;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed when trying to retrieve existing token");
            }

            // if only using identity server OR if using cloud & identity server, use identity server
            if (IsDramevex || (IsCloud && IdentityEnabled))
            {
                try
                {
                    // Cancel throws ArgumentException so that it lands in the general catch below,
                    // which shows the warning and returns false; a SignInAsync result that is not
                    // logged in takes the same path.
                    if (MessageBox.Show("Please login to your Globex account to activate GalsaLia Email Manager", "Login",
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.Cancel)
                    {
                        throw new ArgumentException();
                    }

                    var loginDetails = await _authClient.SignInAsync();

                    if (!loginDetails.IsLoggedIn)
                        throw new ArgumentException();

                    DramevexUserName = loginDetails.UserDisplay;
                }
                catch (InvalidOperationException)
                {
                    // This handler shows the error but does not return. Control falls through to
                    // the final token check, which then decides the result.
                    MessageBox.Show("Failed to communicate with Globex Identity server.\nGalsaLia Email Manager will now be disabled.\nPlease contact your GalsaLia Administrator.",
                        "Login", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch
                {
                    MessageBox.Show("GalsaLia Email Manager requires you to be logged in to be used.\n\nGalsaLia Email Manager will now be disabled.",
                        "Login", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            else // use auth0
            {
                // Reached only in cloud mode with IdentityEnabled false and useHub off, because
                // local mode has already returned above.
                var window = new LoginWindow("", "");
                bool loginResult = false;
                // Loops until LoginAsync succeeds; the user can only leave by closing the window
                // without pressing OK. A false result replaces the window with one that carries a
                // retry message, while an exception keeps the same window and shows a message box.
                while (!loginResult)
                {
                    window.ShowDialog();

                    if (window.Args == null || !window.Args.OkClicked)
                    {
                        MessageBox.Show("GalsaLia Email Manager requires you to be logged in to be used. GalsaLia Email Manager will now be disabled. Please contact your GalsaLia Administrator.");
                        return false;  // User closed login form without logging in, no further functionality required.
                    }

                    try
                    {
                        loginResult = await Auth0Client.LoginAsync(window.Args.Username, window.Args.Password);
                        if (!loginResult)
                        {
                            window = new LoginWindow("Sorry we had trouble logging you in, please try again.", string.Empty);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Failed when trying to login");
                        MessageBox.Show("Sorry we had trouble logging you in, please try again.");
                    }
                }
            }

            // Attempt to retrieve the token
            return !string.IsNullOrEmpty(await RetrieveExistingTokenAsync(false));
        }
    }
}
