/*
 * Starts one server on a free loopback port with its own temporary content folder and a single
 * accepted user. xUnit's collection fixture then shares it with every class marked
 * [Collection("server")]. Connect builds signed-in connections, and the static helpers Insert,
 * Message and Texts seed records and read XML answers. Dispose stops the server before deleting
 * the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Pelnemex.StandIn;
using Xunit;

namespace Pelnemex.Data.Tests
{
    /// <summary>The stand-in server on a free loopback port, shared by the tests of the "server" collection.</summary>
    public class ServerFixture : IDisposable
    {
        private readonly PelnemexServer server;

        public ServerFixture()
        {
            // Binding a listener to port 0 makes the system choose a free port; the listener is
            // stopped again so the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ContentFolder = Directory.CreateTempSubdirectory("pelnemex").FullName;
            server = new PelnemexServer(port, new[] { "admin:secret" }, ContentFolder);
            server.Start();
        }

        public string BaseAddress => server.BaseAddress;

        /// <summary>
        /// Both endpoint forms share the base address and differ only in the final path segment.
        /// </summary>
        public string WebApi => server.BaseAddress + "wwwopac.ashx";

        public string Cgi => server.BaseAddress + "wwwopac.exe";

        public string ContentFolder { get; }

        /// <summary>A signed-in connection with a session of its own.</summary>
        public PelnemexConnection Connect(string url = null)
        {
            // A null url falls back to the WebApi endpoint.
            return new PelnemexConnection(url ?? WebApi, "admin", "secret");
        }

        /// <summary>Inserts a record with the given field values through the library and returns its priref.</summary>
        public static int Insert(PelnemexConnection connection, string database, params (string Field, string Value)[] fields)
        {
            var record = new PelnemexRecord(connection, database);
            foreach (var (field, value) in fields)
            {
                // Each value goes to the next free occurrence, so a field given twice, such as NT
                // in the thesaurus test, gets occurrences 1 and 2.
                record[field, record.RepCount(field) + 1] = value;
            }

            record.Insert();
            return record.Priref;
        }

        public static string Message(XmlDocument answer)
        {
            // An answer without an error message gives an empty string, so tests check success by
            // comparing with empty.
            return answer.SelectSingleNode("//error/message")?.InnerText ?? string.Empty;
        }

        public static string[] Texts(XmlNode answer, string xpath)
        {
            // The result holds the inner text of each matched node in document order.
            return answer.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        public void Dispose()
        {
            // The server is disposed before its content folder is deleted with everything in it.
            server.Dispose();
            Directory.Delete(ContentFolder, true);
        }
    }

    /// <summary>
    /// This definition ties the name "server" to ServerFixture, so xUnit creates one fixture for
    /// all the classes in that collection.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
