// A stand-in for SQL Server on this machine (there is none here): the listener that takes the
// System.Data.SqlClient connections on 127.0.0.1 and gives each one a TdsSession over the SQLite file.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn
{
    public sealed class TdsServer
    {
        private readonly TcpListener listener;
        private readonly string file;
        private readonly List<TcpClient> clients = new List<TcpClient>();

        public TdsServer(int port, string sqliteFile)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            file = sqliteFile;
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (SocketException) { return; }
                    lock (clients) clients.Add(client);
                    new Thread(new TdsSession(client, file).Run) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients) clients.ForEach(c => c.Close());
        }
    }
}
