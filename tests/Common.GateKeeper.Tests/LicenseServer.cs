using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Common.GateKeeper.Tests
{
    /// <summary>
    /// A license server for the tests on 127.0.0.1, with a port the system picks: it sends the
    /// license text to each connection and closes it.
    /// </summary>
    internal sealed class LicenseServer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private int _connections;

        public LicenseServer(string licenseText)
        {
            _listener.Start();
            Host = ((IPEndPoint)_listener.LocalEndpoint).Port + "@localhost";
            var bytes = Encoding.ASCII.GetBytes(licenseText);
            new Thread(() => Serve(bytes)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The server as port@host.
        /// </summary>
        public string Host { get; }

        /// <summary>
        /// Waits until the server has accepted that many connections in all.
        /// </summary>
        public bool WaitForConnections(int count)
        {
            return SpinWait.SpinUntil(() => Volatile.Read(ref _connections) >= count, 5000);
        }

        private void Serve(byte[] bytes)
        {
            try
            {
                while (true)
                {
                    using (var client = _listener.AcceptTcpClient())
                    {
                        Interlocked.Increment(ref _connections);
                        client.GetStream().Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // The listener was stopped.
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
