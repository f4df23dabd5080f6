/*
 * Fixed AES key and IV that AuthClient uses to encrypt and decrypt stored refresh tokens.
 */
namespace IxsaLia.Identity.DesktopClientCore.Constants;

internal static class EncryptionConstants
{
    internal const string TokenEncryptionKey = "<TOKEN_ENCRYPTION_KEY>";

    internal const string TokenInitialisationVector = "<TOKEN_INITIALISATION_VECTOR>";
}
