// Stand-in for the CredentialManagement package (not served), over the file store.
using CredentialStore;

namespace CredentialManagement;

public enum PersistanceType
{
    Session = 1,
    LocalComputer,
    Enterprise,
}

public enum CredentialType
{
    Generic = 1,
}

public class Credential
{
    public string Target { get; set; }

    public string Username { get; set; }

    public string Password { get; set; }

    public PersistanceType PersistanceType { get; set; }

    public CredentialType Type { get; set; } = CredentialType.Generic;

    public bool Exists() => CredentialFile.Read(Target) is not null;

    public bool Load()
    {
        if (CredentialFile.Read(Target) is not { } entry)
        {
            return false;
        }

        Username = entry.UserName;
        Password = entry.Secret;
        return true;
    }

    /// <summary>
    /// PersistanceType is ignored: Session credentials persist here, where Windows drops them at
    /// logoff.
    /// </summary>
    public bool Save()
    {
        CredentialFile.Write(Target, Username, Password);
        return true;
    }

    public bool Delete() => CredentialFile.Delete(Target);
}
