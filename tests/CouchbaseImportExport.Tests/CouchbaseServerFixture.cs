/*
 * Provides a shared test fixture that starts a local Node stub server and opens a Couchbase bucket
 * against it. The constructor finds the repository root, launches the stub, and polls two ports
 * until both accept TCP connections. Only then does it open the first bucket configured in the
 * "Couchbase" configuration section. Dispose stops the stub process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Couchbase;
using Couchbase.Core;

namespace CouchbaseImportExport.Tests
{
    /// <summary>
    /// Starts stubs/couchbase-server/server.js for the tests, and opens the bucket of App.config.
    /// </summary>
    public class CouchbaseServerFixture : IDisposable
    {
        private readonly Process server;

        public IBucket Bucket { get; }

        public CouchbaseServerFixture()
        {
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binaries' folder until the stub script is found, so the tests
            // run from any build output depth.
            while (!File.Exists(Path.Combine(root.FullName, "stubs", "couchbase-server", "server.js")))
            {
                root = root.Parent;
            }
            server = Process.Start(new ProcessStartInfo("node", "stubs/couchbase-server/server.js") { WorkingDirectory = root.FullName, UseShellExecute = false });
            // Waits with no timeout; the bucket is opened only after both ports accept
            // connections.
            foreach (var port in new[] { 11210, 8092 })
            {
                while (!IsListening(port))
                {
                    Thread.Sleep(100);
                }
            }
            var cluster = new Cluster("Couchbase");
            // Opens whichever bucket is configured first, so App.config decides the bucket name.
            Bucket = cluster.OpenBucket(cluster.Configuration.BucketConfigs.First().Value.BucketName);
        }

        private static bool IsListening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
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
            // Kills the node process so the ports are free for the next test run.
            server.Kill();
        }
    }
}
