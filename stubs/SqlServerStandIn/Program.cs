// Stand-in for SQL Server: listens on 127.0.0.1:1433 and gives each client connection a session
// (TdsSession) that hands its SQL on to MariaDB. The argument is the MariaDB connection string
// without user and database, which come from each login.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            string mariaDb = args.Length > 0 ? args[0] : "Server=127.0.0.1;Port=3306";
            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Console.WriteLine("The SQL Server stand-in listens on 127.0.0.1:1433.");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                client.NoDelay = true;
                new Thread(new TdsSession(client, mariaDb).Run) { IsBackground = true }.Start();
            }
        }
    }
}
