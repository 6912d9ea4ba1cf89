using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace ZenlaTix.Tests
{
    /// <summary>
    /// The replacement back office (stubs/IdoServer), started with a fresh database and the
    /// certificate that test.runsettings names in SSL_CERT_FILE.
    /// </summary>
    public sealed class BackOffice : IDisposable
    {
        public const string Folder = "/tmp/zenlatix-tests/server";
        public const string Config = "ZENLA_LIVE";
        public const string User = "jsmith";
        public const string Password = "Field#2024";

        /// <summary>
        /// The data folder of this test run's server, under Folder: test runs side by side don't
        /// share a database.
        /// </summary>
        public string Data { get; } = Path.Combine(Folder, "run-" + Environment.ProcessId);

        private readonly int port;
        private System.Diagnostics.Process process;

        /// <summary>
        /// host:port, as gServer holds it.
        /// </summary>
        public string Server { get; }

        public BackOffice()
        {
            // A fresh database with the certificate of Folder; the first server makes it.
            if (Directory.Exists(Data))
                Directory.Delete(Data, true);
            Directory.CreateDirectory(Data);
            CopyCertificate(Folder, Data);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Server = "127.0.0.1:" + port;
            Start();
            CopyCertificate(Data, Folder);
        }

        private static void CopyCertificate(string from, string to)
        {
            foreach (string file in new[] { "cert.pem", "key.pem" })
            {
                if (File.Exists(Path.Combine(from, file)) && !File.Exists(Path.Combine(to, file)))
                    File.Copy(Path.Combine(from, file), Path.Combine(to, file));
            }
        }

        /// <summary>
        /// Stops the server, runs the action while it is down, and starts it again with its data.
        /// </summary>
        public void Down(Action meanwhile)
        {
            Stop();
            try
            {
                meanwhile();
            }
            finally
            {
                Start();
            }
        }

        private void Start()
        {
            // bin/<configuration>/net10.0 of this project and of the server sit side by side.
            string bin = AppContext.BaseDirectory;
            string configuration = new DirectoryInfo(bin).Parent.Name;
            string root = Path.GetFullPath(Path.Combine(bin, "../../../../.."));
            string server = Path.Combine(root, "stubs/IdoServer/bin", configuration, "net10.0/IdoServer.dll");
            process = System.Diagnostics.Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { server, port.ToString(), Data }, RedirectStandardOutput = true });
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

        private void Stop()
        {
            process.Kill();
            process.WaitForExit();
        }

        /// <summary>
        /// The rows of the IDO that the filter selects, with the properties named (separated by
        /// commas), once check holds for them (an upload runs on its own after a save); it asks
        /// every 200 ms, tries times at the most.
        /// </summary>
        public static async Task<List<List<IDOProperties>>> Rows(string ido, string properties, string filter, Func<List<List<IDOProperties>>, bool> check, int tries = 100)
        {
            for (int i = 1; ; i++)
            {
                DataSync read = await new RestService().RefreshData(ido, $"json/{ido}/{Uri.EscapeDataString(properties)}/adv/?readonly=false&rowcap=0&filter={Uri.EscapeDataString(filter)}");
                Assert.Equal(0, read.MessageCode);
                List<List<IDOProperties>> rows = read.Items ?? new List<List<IDOProperties>>();
                if (check(rows))
                    return rows;
                Assert.True(i < tries, $"{ido} where {filter} on the host: {JsonConvert.SerializeObject(rows)}");
                await Task.Delay(200);
            }
        }

        public static string Value(List<IDOProperties> row, string name)
        {
            return row.Single(p => p.Name == name).Value;
        }

        /// <summary>
        /// The JSON of an insert ("1") or update ("2") of these properties, as the device uploads it.
        /// </summary>
        public static string Upload(string action, string itemId, params (string Name, string Value)[] properties)
        {
            return JsonConvert.SerializeObject(new DataUpload
            {
                Action = action,
                ItemId = itemId,
                Properties = properties.Select(p => new IDOProperties { Name = p.Name, Value = p.Value, IsNull = "false", Modified = "true" }).ToArray(),
            });
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Data, true);
        }
    }
}
