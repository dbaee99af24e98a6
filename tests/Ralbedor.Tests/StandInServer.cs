using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Ralbedor.Tests
{
    /// <summary>
    /// Runs the stand-in Ralbedor server on a free loopback port for the tests of the "Ralbedor" collection, and
    /// keeps the user's files apart: the application-data folder (XDG_CONFIG_HOME under Mono) is a temporary one.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly Process process;

        public string Domain { get; }
        public string AppData { get; }

        public StandInServer()
        {
            AppData = Path.Combine(Path.GetTempPath(), "ralbedor-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(AppData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            if (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) != AppData)
                throw new InvalidOperationException("The application-data folder did not follow XDG_CONFIG_HOME; set it to a temporary folder before the test run.");

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The test project builds the server and writes where its assembly is.
            string server = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalbedorServer.path")).Trim();
            string dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
            process = Process.Start(new ProcessStartInfo(dotnet, $"\"{server}\" {port}") { UseShellExecute = false });
            Domain = "http://127.0.0.1:" + port;
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException) when (tries < 300 && !process.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            Directory.Delete(AppData, true);
        }
    }

    [CollectionDefinition("Ralbedor")]
    public class RalbedorCollection : ICollectionFixture<StandInServer>
    {
    }
}
