/*
 * Immutable sign-in outcome: success flag, message, and user display text ("Not Logged In" on
 * failure).
 */
namespace IxsaLia.Identity.DesktopClientCore;

public class LoginDetails
{
    public bool IsLoggedIn { get; }

    public string LoginMessage { get; }

    public string UserDisplay { get; }

    public LoginDetails(bool isLoggedIn, string loginMessage, string userDisplay)
    {
        IsLoggedIn = isLoggedIn;
        LoginMessage = loginMessage;
        UserDisplay = userDisplay;
    }
}
