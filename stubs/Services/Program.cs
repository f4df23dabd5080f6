// The server stand-in's start: `Services.exe [port] [data file]` serves until stopped;
// `Services.exe store-token [credential name] [client id]` stores a refresh token that the identity stand-in issued
// to the test user, as AuthClient stores it, standing for the user's earlier sign-in through the browser.
using System;
using System.Reflection;
using System.Threading;
using IxsaLia.Core.Helpers;
using IxsaLia.Identity.DesktopClientCore;
using Meziantou.Framework.Win32;
using Newtonsoft.Json.Linq;

namespace Services;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = (int)JObject.Parse(System.IO.File.ReadAllText(ServiceHost.DefaultDataFile))["port"];
        if (args.Length > 0 && args[0] == "store-token")
        {
            var host = new ServiceHost(port); // not started: its token issuer signs the token
            StoreSignIn(host, args.Length > 1 ? args[1] : "GalsaLiaX_Email_Manager", args.Length > 2 ? args[2] : "galsalia-email-manager");
            Console.WriteLine("Stored a refresh token for " + host.Data["identity"]["user"]["email"]);
            return 0;
        }

        using ServiceHost server = new ServiceHost(args.Length > 0 ? int.Parse(args[0]) : port, args.Length > 1 ? args[1] : null).Start();
        Console.WriteLine("Services listening on " + server.BaseUrl);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    // Encrypted with AuthClient's own key and vector, under its credential name, with the user's email.
    public static void StoreSignIn(ServiceHost host, string credentialName, string clientId)
    {
        Type constants = typeof(AuthClient).Assembly.GetType("IxsaLia.Identity.DesktopClientCore.Constants.EncryptionConstants");
        string key = (string)constants.GetField("TokenEncryptionKey", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
        string iv = (string)constants.GetField("TokenInitialisationVector", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
        string refreshToken = host.Identity.IssueRefreshToken(clientId);
        CredentialManager.WriteCredential(credentialName, (string)host.Data["identity"]["user"]["email"], AesEncryptionHelper.Encrypt(refreshToken, key, iv), CredentialPersistence.LocalMachine);
    }
}
