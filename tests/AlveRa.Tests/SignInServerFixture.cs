using System;
using System.Net;
using System.Net.Sockets;
using SignInStub;
using Xunit;

namespace AlveRa.Tests
{
    /// <summary>
    /// Starts the sign-in stand-in on 127.0.0.1 at a free port and points ApiService at it
    /// before ApiService is first used.
    /// </summary>
    public sealed class SignInServerFixture : IDisposable
    {
        public string BaseUrl { get; }
        public SignInServer Server { get; set; }

        public SignInServerFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            BaseUrl = $"http://127.0.0.1:{port}/";
            Environment.SetEnvironmentVariable("ALVERA_API_URL", BaseUrl);
            Server = new SignInServer(BaseUrl);
            Server.Start();
        }

        public void Dispose() => Server.Stop();
    }

    [CollectionDefinition("SignInServer")]
    public class SignInServerCollection : ICollectionFixture<SignInServerFixture> { }
}
