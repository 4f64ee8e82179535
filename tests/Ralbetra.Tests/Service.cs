/*
 * Test fixture: runs the local reader service on a loopback port and a SQLite store in a temp
 * folder, with ApiBase pointing at the service. Dispose closes the server before deleting the
 * folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using RalbeTra.Storage;

namespace Ralbetra.Tests
{
    // The reader service stand-in on a free loopback port, with a store whose ApiBase points at it.
    public sealed class Service : IDisposable
    {
        public readonly TempDir Dir = new TempDir();
        public readonly string Updates;
        public readonly ReaderService.ReaderService Server;
        public readonly SqliteStore Store;

        public Service()
        {
            Updates = Dir.File("updates");
            Directory.CreateDirectory(Updates);
            // Binding to port 0 lets the system pick a free port, which is then released for the
            // service to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new ReaderService.ReaderService(port, Updates);
            Store = new SqliteStore(Dir.File("db5.data"));
            Store.EnsureSchema();
            Store.SetKey("Ixtara.Account", "ApiBase", Server.Url.TrimEnd('/'));
        }

        public void Dispose() { Server.Dispose(); Dir.Dispose(); }
    }
}
