/*
 * Immutable GetTokenAsync outcome: AuthClient gives a token on success, or a null token and an
 * error message.
 */
namespace IxsaLia.Identity.DesktopClientCore;

public class TokenRefreshResult
{
    public bool IsSuccess { get; }

    public string AccessToken { get; }

    public string ErrorMessage { get; }

    public TokenRefreshResult(bool isSuccess, string accessToken = null, string errorMessage = null)
    {
        IsSuccess = isSuccess;
        AccessToken = accessToken;
        ErrorMessage = errorMessage;
    }
}
