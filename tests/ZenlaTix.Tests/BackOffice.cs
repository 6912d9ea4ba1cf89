using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZenlaTix.Tests
{
    /// <summary>
    /// The replacement back office (stubs/IdoServer), started with a fresh database in the folder
    /// whose certificate test.runsettings names in SSL_CERT_FILE.
    /// </summary>
    public sealed class BackOffice : IDisposable
    {
        public const string Folder = "/tmp/zenlatix-tests/server";
        public const string Config = "ZENLA_LIVE";
        public const string User = "jsmith";
        public const string Password = "Field#2024";

        private readonly System.Diagnostics.Process process;

        /// <summary>
        /// host:port, as gServer holds it.
        /// </summary>
        public string Server { get; }

        public BackOffice()
        {
            // A fresh database; the certificate stays, as the test process trusts the one it
            // found first.
            Directory.CreateDirectory(Folder);
            File.Delete(Path.Combine(Folder, "idoserver.db"));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Server = "127.0.0.1:" + port;

            // bin/<configuration>/net10.0 of this project and of the server sit side by side.
            string bin = AppContext.BaseDirectory;
            string configuration = new DirectoryInfo(bin).Parent.Name;
            string root = Path.GetFullPath(Path.Combine(bin, "../../../../.."));
            string server = Path.Combine(root, "stubs/IdoServer/bin", configuration, "net10.0/IdoServer.dll");
            process = System.Diagnostics.Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { server, port.ToString(), Folder }, RedirectStandardOutput = true });
            process.OutputDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            for (int i = 0; i < 300 && !Answers(port); i++)
                Thread.Sleep(100);
        }

        private static bool Answers(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
