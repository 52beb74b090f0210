using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SeltaVan.Tests.Support
{
    /// <summary>
    /// A service of the test's own on loopback, the remote end of a forwarded port: it sends back
    /// what it gets.
    /// </summary>
    public sealed class EchoServer : IDisposable
    {
        private readonly TcpListener listener;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public EchoServer(IPAddress address)
        {
            listener = new TcpListener(address, 0);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        {
                            await client.GetStream().CopyToAsync(client.GetStream());
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Sends text to a local port and reads the same length back.
        /// </summary>
        public static string RoundTrip(TcpClient client, string text)
        {
            var stream = client.GetStream();
            var bytes = System.Text.Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            var buffer = new byte[bytes.Length];
            int read = 0;
            stream.ReadTimeout = 20000;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) break;
                read += n;
            }
            return System.Text.Encoding.ASCII.GetString(buffer, 0, read);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
