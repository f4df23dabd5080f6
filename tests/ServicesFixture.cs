using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Services;
using Xunit;

namespace GalsaLia.Tests;

// One server stand-in for the whole run, on a free port of 127.0.0.1, and a credential file of the run's own.
public sealed class ServicesFixture : IDisposable
{
    static ServicesFixture()
    {
        Environment.SetEnvironmentVariable("CREDENTIAL_STORE_FILE", Path.Combine(Path.GetTempPath(), "galsalia-tests", Guid.NewGuid() + ".txt"));
    }

    public ServicesFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Host = new ServiceHost(port).Start();
    }

    public ServiceHost Host { get; }

    public string BaseUrl => Host.BaseUrl;

    public void Dispose() => Host.Dispose();
}

[CollectionDefinition("services")]
public class ServicesCollection : ICollectionFixture<ServicesFixture>
{
}
