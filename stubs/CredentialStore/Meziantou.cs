// Stand-in for Meziantou.Framework.Win32's credential manager (the served package targets net10+ only), over the file store.
using CredentialStore;

namespace Meziantou.Framework.Win32;

public enum CredentialPersistence
{
    Session = 1,
    LocalMachine,
    Enterprise,
}

public sealed class Credential
{
    internal Credential(string applicationName, string userName, string password)
    {
        ApplicationName = applicationName;
        UserName = userName;
        Password = password;
    }

    public string ApplicationName { get; }

    public string UserName { get; }

    public string Password { get; }
}

public static class CredentialManager
{
    public static Credential ReadCredential(string applicationName) =>
        CredentialFile.Read(applicationName) is { } entry ? new Credential(applicationName, entry.UserName, entry.Secret) : null;

    /// <summary>
    /// The persistence argument is ignored: Session credentials persist here, where Windows drops
    /// them at logoff.
    /// </summary>
    public static void WriteCredential(string applicationName, string userName, string secret, CredentialPersistence persistence) =>
        CredentialFile.Write(applicationName, userName, secret);

    public static void DeleteCredential(string applicationName) => CredentialFile.Delete(applicationName);
}
