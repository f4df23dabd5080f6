// Stand-in for the Windows credential store: one file of generic credentials (target, user name, secret).
// The file is CREDENTIAL_STORE_FILE when set, else credentials.txt under the user's local application data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CredentialStore;

internal static class CredentialFile
{
    internal static string Path => Environment.GetEnvironmentVariable("CREDENTIAL_STORE_FILE") is { Length: > 0 } path
        ? path
        : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CredentialStore", "credentials.txt");

    private static readonly object Lock = new();

    internal static (string UserName, string Secret)? Read(string target)
    {
        lock (Lock)
        {
            return Load().TryGetValue(target, out var entry) ? entry : null;
        }
    }

    internal static void Write(string target, string userName, string secret)
    {
        lock (Lock)
        {
            var entries = Load();
            entries[target] = (userName ?? string.Empty, secret ?? string.Empty);
            Store(entries);
        }
    }

    internal static bool Delete(string target)
    {
        lock (Lock)
        {
            var entries = Load();
            bool removed = entries.Remove(target);
            Store(entries);
            return removed;
        }
    }

    private static Dictionary<string, (string UserName, string Secret)> Load()
    {
        var entries = new Dictionary<string, (string, string)>();
        if (!File.Exists(Path))
        {
            return entries;
        }

        foreach (string[] fields in File.ReadAllLines(Path).Select(l => l.Split('\t')).Where(f => f.Length == 3))
        {
            entries[Decode(fields[0])] = (Decode(fields[1]), Decode(fields[2]));
        }

        return entries;
    }

    private static void Store(Dictionary<string, (string UserName, string Secret)> entries)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
        File.WriteAllLines(Path, entries.Select(e => string.Join("\t", Encode(e.Key), Encode(e.Value.UserName), Encode(e.Value.Secret))));
    }

    /// <summary>
    /// The secret is only Base64-encoded, unlike the Windows store, which encrypts it. Base64 also
    /// keeps tabs and line breaks in a value from breaking the one-line, tab-separated records.
    /// </summary>
    private static string Encode(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    private static string Decode(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));
}
