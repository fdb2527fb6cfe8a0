// Stand-in for SQL Server, which cannot be had here. It listens on 127.0.0.1 and speaks the part of
// TDS 7.4 that Mono's System.Data.SqlClient uses (PRELOGIN without encryption, LOGIN7, SQL batch,
// RPC, transaction manager requests, attention), and hands every statement to PostgreSQL through
// Npgsql. Text SQL passes on but for [name] identifiers and WITH (NOLOCK) hints; an RPC
// schema.NAME becomes SELECT * FROM schema.name(arg => value, ...). schema.sql beside this file
// holds the tables and functions.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private readonly TcpListener _listener;
        private readonly string _postgres;

        public TdsServer(int port, string postgres)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _postgres = postgres;
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            _listener.Start();
            Thread accept = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        Thread session = new Thread(() => new TdsSession(client, _postgres).Run());
                        session.IsBackground = true;
                        session.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : int.Parse(ConfigurationManager.AppSettings["port"]);
            TdsServer server = new TdsServer(port, ConfigurationManager.AppSettings["postgres"]);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
